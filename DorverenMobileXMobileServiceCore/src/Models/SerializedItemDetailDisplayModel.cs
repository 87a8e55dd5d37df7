/*
 * Reads one serialized item, keyed by item code and serial number, in a single query that makes
 * eight LEFT JOINs. These cover the item and its top item (Item twice), the warehouse, the
 * department, the owner and the in-use business partner (BusinessPartner twice), the installation
 * group and the location address. Each joined name, description or address line is aliased to the
 * property of the same name, so the query result maps straight onto this model. The properties are
 * plain stored values, and none is derived from another.
 */
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// A serialized item as the serial number detail screen shows it: the item with the
    /// descriptions and names of the codes it refers to and its location address.
    /// </summary>
    public class SerializedItemDetailDisplayModel : SerializedItem
    {
        /// <summary>
        /// Comes from the Item row of SIM.ItemCode, as does ItemImageStandardUUId.
        /// </summary>
        public string ItemDescription
        {
            get { return GetValue<string>(nameof(ItemDescription)); }
            set { SetValue(nameof(ItemDescription), value); }
        }

        public string ItemImageStandardUUId
        {
            get { return GetValue<string>(nameof(ItemImageStandardUUId)); }
            set { SetValue(nameof(ItemImageStandardUUId), value); }
        }

        /// <summary>
        /// TopItem is a second item code on the serialized item, and its description comes from a
        /// second join on Item under the alias TIM.
        /// </summary>
        public string TopItemDescription
        {
            get { return GetValue<string>(nameof(TopItemDescription)); }
            set { SetValue(nameof(TopItemDescription), value); }
        }

        /// <summary>
        /// WarehouseDescription and DepartmentDescription come from joins on the same
        /// SIM.ActualLocationCode, so both are filled if that code exists in both tables.
        /// </summary>
        public string WarehouseDescription
        {
            get { return GetValue<string>(nameof(WarehouseDescription)); }
            set { SetValue(nameof(WarehouseDescription), value); }
        }

        public string DepartmentDescription
        {
            get { return GetValue<string>(nameof(DepartmentDescription)); }
            set { SetValue(nameof(DepartmentDescription), value); }
        }

        /// <summary>
        /// OwnerName and InUseByBusinessPartnerName come from BusinessPartner joined twice: OWN on
        /// OwnerCode and IUB on InUseByBusinessPartner.
        /// </summary>
        public string OwnerName
        {
            get { return GetValue<string>(nameof(OwnerName)); }
            set { SetValue(nameof(OwnerName), value); }
        }

        public string InUseByBusinessPartnerName
        {
            get { return GetValue<string>(nameof(InUseByBusinessPartnerName)); }
            set { SetValue(nameof(InUseByBusinessPartnerName), value); }
        }

        /// <summary>
        /// Null when InstallationGroupCode is empty or unknown, because the join is a LEFT JOIN.
        /// </summary>
        public string InstallationGroupDescription
        {
            get { return GetValue<string>(nameof(InstallationGroupDescription)); }
            set { SetValue(nameof(InstallationGroupDescription), value); }
        }

        /// <summary>
        /// The name and the ten formatted lines come from the Address row of
        /// SIM.LocationAddressCode, and all of them stay null when that code matches no address.
        /// </summary>
        public string AddressName
        {
            get { return GetValue<string>(nameof(AddressName)); }
            set { SetValue(nameof(AddressName), value); }
        }

        /// <summary>
        /// The ten address lines are selected without aliases, so each column keeps its Address
        /// column name, which matches its property here.
        /// </summary>
        public string FormattedAddressLine01
        {
            get { return GetValue<string>(nameof(FormattedAddressLine01)); }
            set { SetValue(nameof(FormattedAddressLine01), value); }
        }

        public string FormattedAddressLine02
        {
            get { return GetValue<string>(nameof(FormattedAddressLine02)); }
            set { SetValue(nameof(FormattedAddressLine02), value); }
        }

        public string FormattedAddressLine03
        {
            get { return GetValue<string>(nameof(FormattedAddressLine03)); }
            set { SetValue(nameof(FormattedAddressLine03), value); }
        }

        public string FormattedAddressLine04
        {
            get { return GetValue<string>(nameof(FormattedAddressLine04)); }
            set { SetValue(nameof(FormattedAddressLine04), value); }
        }

        public string FormattedAddressLine05
        {
            get { return GetValue<string>(nameof(FormattedAddressLine05)); }
            set { SetValue(nameof(FormattedAddressLine05), value); }
        }

        public string FormattedAddressLine06
        {
            get { return GetValue<string>(nameof(FormattedAddressLine06)); }
            set { SetValue(nameof(FormattedAddressLine06), value); }
        }

        public string FormattedAddressLine07
        {
            get { return GetValue<string>(nameof(FormattedAddressLine07)); }
            set { SetValue(nameof(FormattedAddressLine07), value); }
        }

        public string FormattedAddressLine08
        {
            get { return GetValue<string>(nameof(FormattedAddressLine08)); }
            set { SetValue(nameof(FormattedAddressLine08), value); }
        }

        public string FormattedAddressLine09
        {
            get { return GetValue<string>(nameof(FormattedAddressLine09)); }
            set { SetValue(nameof(FormattedAddressLine09), value); }
        }

        public string FormattedAddressLine10
        {
            get { return GetValue<string>(nameof(FormattedAddressLine10)); }
            set { SetValue(nameof(FormattedAddressLine10), value); }
        }

        /// <summary>
        /// The actual location code is looked up both as a warehouse and as a department; the
        /// location type tells which description applies. When no serialized item matches, an
        /// empty model is returned, so callers need no null check.
        /// </summary>
        public static SerializedItemDetailDisplayModel Read(IDataConnection connection, string itemCode, string serialNumber)
        {
            // ?1 binds itemCode and ?2 binds serialNumber, in argument order, and both must match
            // for a row to be returned.
            var query =
                "SELECT SIM.*" +
                ", ITM.Description AS ItemDescription, ITM.ImageStandardUUId AS ItemImageStandardUUId" +
                ", TIM.Description AS TopItemDescription" +
                ", WRH.Description AS WarehouseDescription" +
                ", DEP.Description AS DepartmentDescription" +
                ", OWN.Name AS OwnerName" +
                ", IUB.Name AS InUseByBusinessPartnerName" +
                ", ING.Description AS InstallationGroupDescription" +
                ", ADR.Name AS AddressName, ADR.FormattedAddressLine01, ADR.FormattedAddressLine02, ADR.FormattedAddressLine03, ADR.FormattedAddressLine04, ADR.FormattedAddressLine05, ADR.FormattedAddressLine06, ADR.FormattedAddressLine07, ADR.FormattedAddressLine08, ADR.FormattedAddressLine09, ADR.FormattedAddressLine10" +
                " FROM SerializedItem AS SIM" +
                " LEFT JOIN Item AS ITM ON ITM.ItemCode = SIM.ItemCode" +
                " LEFT JOIN Item AS TIM ON TIM.ItemCode = SIM.TopItem" +
                " LEFT JOIN Warehouse AS WRH ON WRH.WarehouseCode = SIM.ActualLocationCode" +
                " LEFT JOIN Department AS DEP ON DEP.DepartmentCode = SIM.ActualLocationCode" +
                " LEFT JOIN BusinessPartner AS OWN ON OWN.BusinessPartnerCode = SIM.OwnerCode" +
                " LEFT JOIN BusinessPartner AS IUB ON IUB.BusinessPartnerCode = SIM.InUseByBusinessPartner" +
                " LEFT JOIN InstallationGroup AS ING ON ING.InstallationGroupCode = SIM.InstallationGroupCode" +
                " LEFT JOIN Address AS ADR ON ADR.AddressCode = SIM.LocationAddressCode" +
                " WHERE SIM.ItemCode = ?1 AND SIM.SerialNumber = ?2";

            // The ?? applies only when FirstOrDefault finds no row. The fallback is built with the
            // parameterless constructor rather than Model.New, and nothing on it marks that no
            // item was found.
            return connection.Query<SerializedItemDetailDisplayModel>(query, itemCode, serialNumber).FirstOrDefault()
                ?? new SerializedItemDetailDisplayModel();
        }
    }
}
