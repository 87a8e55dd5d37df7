using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;

namespace Dorveren.MobileX.MobileService.Core.Models
{
	/// <summary>
	/// This is a an amalgamated class that combines data about the WarehouseItemInventory from multiple tables.
	/// </summary>
	public class WarehouseItemInventoryModel : WarehouseItemInventory
	{
		public string ItemDescription { get { return GetValue<string>("ItemDescription"); } set { SetValue<string>("ItemDescription", value); } }
		public string WarehouseDescription { get { return GetValue<string>("WarehouseDescription"); } set { SetValue<string>("WarehouseDescription", value); } }
		public double? RoundingFactor { get { return GetValue<Double?>("RoundingFactor"); } set { SetValue<Double?>("RoundingFactor", value); } }

	}

}
