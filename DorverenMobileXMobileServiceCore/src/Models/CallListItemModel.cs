/*
 * Reads calls for list display, each with item, serialized-item and sold-to partner descriptions,
 * a lock flag and a flag for attached documents. All three entry points share the one query in
 * ReadCallItems. With no call code it returns every call. With a code it appends a WHERE clause
 * and binds the code as the single parameter. GetCallItem returns the first match, or null.
 */
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models
{
	public class CallListItemModel : CallModel
	{
		public string ItemDescription { get => GetValue<string>(); set => SetValue<string>(value); }
		public string SerializedItemDescription { get => GetValue<string>(); set => SetValue<string>(value); }
		public string SoldToBusinessPartnerDescription { get => GetValue<string>(); set => SetValue<string>(value); }
		public bool HasDocuments { get => GetValue<bool>(); set => SetValue<bool>(value); }

		public static CallListItemModel GetCallItem(string callCode)
		{
			return CallListItemModel.ReadCallItems(callCode).FirstOrDefault();
		}
		internal static List<CallListItemModel> GetCallItems()
		{
			return ReadCallItems();
		}

		internal static List<CallListItemModel> ReadCallItems(string callCode = null)
		{
			List<CallListItemModel> result;
			// HasDocuments is 1 when any DocumentMetaData row carries the call business object
			// type and this call's code; HasLock is 1 when a LockIndicator row exists for the
			// call's Pk.
			string querystring = @"SELECT CLL.* 
             , ITM.Description AS ItemDescription
             , SIM.Description AS SerializedItemDescription
             , BSP.Name AS SoldToBusinessPartnerDescription
             , CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock
              , EXISTS 
             (
                SELECT DMD.Id 
                  FROM DocumentMetaData AS DMD
                 WHERE DMD.BusinessObjectType = '" + DocumentBusinessObjectType.Call.EnumToLnString() + @"'       
                   AND DMD.BusinessObject = CLL.CallCode  
             ) AS HasDocuments
             FROM Call AS CLL
            LEFT JOIN Item AS ITM ON ITM.ItemCode = CLL.ItemCode
            LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = CLL.ItemCode AND SIM.SerialNumber = CLL.SerialNumber
            LEFT JOIN BusinessPartner AS BSP ON BSP.BusinessPartnerCode = CLL.SoldToBusinessPartnerCode
            LEFT JOIN LockIndicator AS LIR ON ObjectType = 'Call' AND ObjectPk = CLL.Pk AND EntityType = 'Call' AND EntityPk = CLL.Pk "
			+ (callCode == null ? "" : @"WHERE CLL.CallCode = ?");

			// The argument is bound only when the WHERE clause was appended, so the placeholder
			// and argument counts always match.
			if (callCode == null)
			{
				result = CommonAppCore.DataConnection.Query<CallListItemModel>(querystring);
			}
			else
			{
				result = CommonAppCore.DataConnection.Query<CallListItemModel>(querystring, callCode);
			}

			return result;
		}
	}
}
