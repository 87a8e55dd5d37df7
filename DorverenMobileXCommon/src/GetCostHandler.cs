/*
 * Delegate returning cost rows as field dictionaries; documentFields defaults to null and
 * detailString to empty.
 */
using System.Collections.Generic;

namespace Dorveren.MobileX.Common
{
    public delegate List<Dictionary<string,object>> GetCostHandler(string activityPk, Dictionary<string, object> documentFields=null, string detailString = "");
}
