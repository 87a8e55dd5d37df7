/*
 * Holds four string references that identify a business object and gives value equality on exactly
 * those four strings, compared ordinally and case-sensitively; the display callback and anything
 * inherited from Model are ignored. Equals and GetHashCode use the same fields, so instances
 * behave as dictionary keys or set members while those fields stay unchanged.
 */
using System;

namespace Dorveren.MobileX.Common
{
    public class DocumentBusinessObject : Model, IDocumentBusinessObject
    {
        public string BusinessObjectType { get; set; }
        public string BusinessObject { get; set; }
        public string BusinessObjectLineReference { get; set; }
        public string BusinessObjectDetailReference { get; set; }

        public Func<DocumentBusinessObject, string> BusinessObjectDisplayValueCallback { get; set; }

        public override bool Equals(object obj)
        {
            bool result = false;

            // The exact runtime type must match, so a subclass instance never equals a base
            // instance, even when every field matches.
            if (obj != null && this.GetType() == obj.GetType())
            {
                result = false;
                DocumentBusinessObject otherRBO = (DocumentBusinessObject)obj;
                if (this.BusinessObjectType == otherRBO.BusinessObjectType &&
                    this.BusinessObject == otherRBO.BusinessObject &&
                    this.BusinessObjectLineReference == otherRBO.BusinessObjectLineReference &&
                    this.BusinessObjectDetailReference == otherRBO.BusinessObjectDetailReference)
                    result = true;
            }

            return result;
        }

        public override int GetHashCode()
        {
            // The hash comes from the four fields used by Equals, so equal objects hash alike in
            // hashed collections.
            unchecked
            {
                // Multiplying by 31 before adding each field's hash, with null contributing 0,
                // makes the result depend on field order; unchecked lets the arithmetic wrap on
                // overflow even in a checked context.
                int hash = 17;
                hash = hash * 31 + (this.BusinessObjectType != null ? this.BusinessObjectType.GetHashCode() : 0);
                hash = hash * 31 + (this.BusinessObject != null ? this.BusinessObject.GetHashCode() : 0);
                hash = hash * 31 + (this.BusinessObjectLineReference != null ? this.BusinessObjectLineReference.GetHashCode() : 0);
                hash = hash * 31 + (this.BusinessObjectDetailReference != null ? this.BusinessObjectDetailReference.GetHashCode() : 0);
                return hash;
            }
        }
    }
}
