/*
 * Decides whether a document may be deleted, based only on whether its metadata has a Dms value.
 */
using Dorveren.MobileX.Common.Models;

namespace Dorveren.MobileX.Common.BusinessRules
{
    public static class DocumentBusinessRules
    {
        public static bool CanDelete(DocumentMetaDataModel documentModel)
        {
            bool result = true;

            // không cho phép delete documents trong DMS
            if (documentModel.Dms != null) 
            {
                result = false;
            }

            return result;
        }
    }
}
