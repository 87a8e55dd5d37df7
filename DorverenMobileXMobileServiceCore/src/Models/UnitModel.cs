/*
 * Loads one unit by its UnitCode through CommonAppCore.DataConnection and returns null when no row
 * matches.
 */
using System;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models
{
	class UnitModel : Unit
	{
		public static UnitModel GetUnit(String unitCode)
		{
			string sql = "SELECT UNT.* FROM Unit AS UNT WHERE UNT.UnitCode = ?";
			return CommonAppCore.DataConnection.Query<UnitModel>(sql, unitCode).FirstOrDefault();
		}
	}
}
