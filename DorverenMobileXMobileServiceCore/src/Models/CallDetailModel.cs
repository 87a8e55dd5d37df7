/*
 * Loads one call by primary key with its item's description and serialized flag; the item is
 * left-joined, so a call whose item is missing still loads.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using System.Linq;
using System;

namespace Dorveren.MobileX.MobileService.Core.Models
{
	public class CallDetailModel : CallModel
	{
		internal static CallDetailModel GetCall(IDataConnection dataConnection, String pk)
		{
			string queryString = @"SELECT CLL.* 
			 , ITM.Description AS ItemDescription
			 , ITM.IsSerialized AS IsItemSerialized
			 FROM Call AS CLL
			LEFT JOIN Item AS ITM ON ITM.ItemCode = CLL.ItemCode
			WHERE CLL.pk = ?1";
			// Returns null when no call has the given key.
			return dataConnection.Query<CallDetailModel>(queryString, pk).FirstOrDefault();
		}
	}
}
