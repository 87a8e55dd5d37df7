/*
 * Reads and prepares physical breakdown records, the components installed at a position under a
 * parent item and serial number. One query reads by parent and position. The other starts from a
 * serialized item and finds its non-removed breakdown row, if any. Both add the unit's
 * RoundingFactor and take the first row. Initialize stamps a new record as installed under a
 * parent.
 */
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;

namespace Dorveren.MobileX.MobileService.Core.Models
{
	public class PhysicalBreakdownDetailModel : PhysicalBreakdownModel, IPhysicalBreakdownKey
	{
	    /// <summary>
	    /// Sets the parent keys, status Installed and StatusTime to the current UTC time; Item,
	    /// SerialNumber and Position are left for the caller to set.
	    /// </summary>
	    public void Initialize(string parentItem, string parentSerialNumber)
	    {
	        ParentItem = parentItem;
            ParentSerialNumber = parentSerialNumber;
	        Status = InstallationStatus.Installed;
	        StatusTime = DateTimeUtils.GetUtcNow();
        }

		/// <summary>
		/// Returns the row at the given parent item, parent serial number and position, or null;
		/// RoundingFactor is null when the quantity unit has no Unit row.
		/// </summary>
		public static PhysicalBreakdownDetailModel ReadPhysicalBreakdown(IDataConnection dataConnection, string parentItem, string parentSerialNumber, int position)
		{
			string query = "SELECT "
											+ " PBR.PK, " 
											+ " PBR.ParentItem, "
											+ " PBR.ParentSerialNumber, "
											+ " PBR.Position, "
											+ " PBR.Item, "
											+ " PBR.SerialNumber, "
											+ " PBR.ReferenceDesignator, "
											+ " PBR.Description, "
											+ " PBR.QuantityValue, "
											+ " PBR.QuantityUnitCode, "
											+ " PBR.QuantityDisplayFormat,"
											+ " PBR.Lot, "
											+ " PBR.Status, "
											+ " PBR.StatusTime, "
											+ " UNT.RoundingFactor "
										+ " FROM PhysicalBreakDown AS PBR "
                                        + " LEFT JOIN Item AS ITM ON ITM.ItemCode = PBR.Item"
                                        + " LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = PBR.Item AND SIM.SerialNumber = PBR.SerialNumber "
                                        + " LEFT JOIN Unit AS UNT ON UNT.UnitCode = PBR.QuantityUnitCode"
										+ " WHERE PBR.ParentItem = ?1 "
										+ " AND PBR.ParentSerialNumber = ?2 "
										+ " AND PBR.Position = ?3";

			return dataConnection.Query<PhysicalBreakdownDetailModel>(query, parentItem, parentSerialNumber, position).FirstOrDefault();
		}

        /// <summary>
        /// Because the query starts from SerializedItem, a serial with no breakdown row still
        /// returns a model carrying Item and SerialNumber, with all PBR fields null.
        /// </summary>
        public static PhysicalBreakdownDetailModel ReadPhysicalBreakdownViaSerial(IDataConnection dataConnection, string itemCode, string serialNumber)
        {
            PhysicalBreakdownDetailModel pysicalBreakdown = null;

            // Removed rows are excluded in the join condition rather than in WHERE, so a serial
            // whose only breakdown rows are removed still yields one row, with null breakdown
            // fields.
            string query = "SELECT "
                    + " PBR.PK, "
                    + " PBR.ParentItem, "
                    + " PBR.ParentSerialNumber, "
                    + " PBR.Position, "
                    + " SIM.ItemCode AS Item, "
                    + " SIM.SerialNumber, "
                    + " PBR.ReferenceDesignator, "
                    + " PBR.Description, "
                    + " PBR.QuantityValue, "
                    + " PBR.QuantityUnitCode, "
                    + " PBR.QuantityDisplayFormat,"
                    + " PBR.Lot, "
                    + " PBR.Status, "
                    + " PBR.StatusTime, "
                    + " UNT.RoundingFactor "
                    + " FROM SerializedItem AS SIM "
                    + " LEFT JOIN Item AS ITM ON ITM.ItemCode = SIM.ItemCode"
                    + " LEFT JOIN PhysicalBreakdown AS PBR ON SIM.ItemCode = PBR.Item AND SIM.SerialNumber = PBR.SerialNumber AND (PBR.Status IS NULL OR PBR.Status <> '" + Utils.EnumToLnString(InstallationStatus.Removed) + "') "
                    + " LEFT JOIN Unit AS UNT ON UNT.UnitCode = PBR.QuantityUnitCode"
                    + " WHERE 1 = 1 "
                    + (serialNumber == null ? "" : "AND SIM.ItemCode = ?1 AND SIM.SerialNumber = ?2")
                    + " ORDER BY PBR.Item, PBR.SerialNumber";

            // When serialNumber is null, the method returns null without running the query.
            if (serialNumber != null)
            {
                // ORDER BY fixes which row FirstOrDefault returns if a serial has several
                // non-removed breakdown rows.
                pysicalBreakdown = dataConnection.Query<PhysicalBreakdownDetailModel>(query, itemCode, serialNumber).FirstOrDefault();
            }
            return pysicalBreakdown;
        }
    }
}
