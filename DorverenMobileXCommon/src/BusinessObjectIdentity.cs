/*
 * Identifies a business object by its type, the object, and its line and detail references. A new
 * instance uses the primary key in filenames and is not marked as a local instance.
 */
using System;

namespace Dorveren.MobileX.Common
{
    public class BusinessObjectIdentity
    {
        public BusinessObjectIdentity()
        {
            UsePrimaryKeyInFilename = true;
            IsLocalInstance = false;
        }

        public String BusinessObjectType { get; set; }
        public String BusinessObject { get; set; }
        public String BusinessObjectLineReference { get; set; }
        public String BusinessObjectDetailReference { get; set; }
        public Boolean UsePrimaryKeyInFilename { get; set; }
        public Boolean IsLocalInstance { get; set; }
    }
}
