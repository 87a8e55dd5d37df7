/*
 * Loads one serial history record by its Pk, adding the item's description and serialized flag
 * through a left join; FirstOrDefault returns null when no row matches.
 */
using Dorveren.MobileX.Common;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class SerialHistoryDetailModel : SerialHistoryModel
    {
        internal static SerialHistoryDetailModel GetSerialHistory(IDataConnection dataConnection, string Pk)
        {
            string query = @"
SELECT CLL.* 
, ITM.Description AS ItemDescription
, ITM.IsSerialized AS IsItemSerialized
FROM SerialHistory AS CLL
LEFT JOIN Item AS ITM ON ITM.ItemCode = CLL.ItemCode
WHERE CLL.pk = ?1
";
            return dataConnection.Query<SerialHistoryDetailModel>(query, Pk).FirstOrDefault();
        }
    }
}
