/*
 * Lists the top-level serialized items of one owner that are not tied to a live installation line,
 * as rows that combine serialized-item, item and location-address columns. GetSerializedItems only
 * forwards to ReadSerializedItems, which builds a single SQLite query and runs it on the shared
 * CommonAppCore.DataConnection, binding ownerCode to ?1 and the Removed status text to ?2. Each
 * property reads and writes the inherited keyed value store through GetValue and SetValue, so a
 * result column lands in a property only when its name matches the key that property uses.
 */
using System.Collections.Generic;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.Common.Lib;
using static Dorveren.MobileX.Common.Utils;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// A list row for a top-level serialized item that is not currently installed, with its item
    /// data and location address.
    /// </summary>
    public class InstallationListSerializedItemModel : SerializedItem, ISerializedItemKey
    {
        public string ItemDescription
        {
            get => GetValue<string>(nameof(ItemDescription));
            set => SetValue(nameof(ItemDescription), value);
        }

        public string ItemImageStandardUUId
        {
            // The getter and setter use the key "TopItemImageStandardUUId" rather than the
            // property name, so code that reads the value store by key must ask for that key to
            // get this value.
            get => GetValue<string>("TopItemImageStandardUUId");
            set => SetValue("TopItemImageStandardUUId", value);
        }

        public string ItemSerialImageStandardUUId
        {
            // Like the property above, this one is stored under a "Top" prefixed key instead of
            // its own name.
            get => GetValue<string>("TopItemSerialImageStandardUUId");
            set => SetValue("TopItemSerialImageStandardUUId", value);
        }

        /// <summary>
        /// Filled from ADR.Name. Because Address is LEFT JOINed on SIM.LocationAddressCode, this
        /// and every other address property is null when no Address row has that code.
        /// </summary>
        public string AddressName
        {
            get => GetValue<string>(nameof(AddressName));
            set => SetValue(nameof(AddressName), value);
        }

        public string FullAddress
        {
            get => GetValue<string>(nameof(FullAddress));
            set => SetValue(nameof(FullAddress), value);
        }

        public string Telephone
        {
            get => GetValue<string>(nameof(Telephone));
            set => SetValue(nameof(Telephone), value);
        }

        /// <summary>
        /// The ten formatted lines are copied one-to-one from the Address columns of the same
        /// names, so FormattedAddressLine01 holds ADR.FormattedAddressLine01 and so on through 10.
        /// </summary>
        public string FormattedAddressLine01
        {
            get => GetValue<string>(nameof(FormattedAddressLine01));
            set => SetValue(nameof(FormattedAddressLine01), value);
        }

        public string FormattedAddressLine02
        {
            get => GetValue<string>(nameof(FormattedAddressLine02));
            set => SetValue(nameof(FormattedAddressLine02), value);
        }

        public string FormattedAddressLine03
        {
            get => GetValue<string>(nameof(FormattedAddressLine03));
            set => SetValue(nameof(FormattedAddressLine03), value);
        }

        public string FormattedAddressLine04
        {
            get => GetValue<string>(nameof(FormattedAddressLine04));
            set => SetValue(nameof(FormattedAddressLine04), value);
        }

        public string FormattedAddressLine05
        {
            get => GetValue<string>(nameof(FormattedAddressLine05));
            set => SetValue(nameof(FormattedAddressLine05), value);
        }

        public string FormattedAddressLine06
        {
            get => GetValue<string>(nameof(FormattedAddressLine06));
            set => SetValue(nameof(FormattedAddressLine06), value);
        }

        public string FormattedAddressLine07
        {
            get => GetValue<string>(nameof(FormattedAddressLine07));
            set => SetValue(nameof(FormattedAddressLine07), value);
        }

        public string FormattedAddressLine08
        {
            get => GetValue<string>(nameof(FormattedAddressLine08));
            set => SetValue(nameof(FormattedAddressLine08), value);
        }

        public string FormattedAddressLine09
        {
            get => GetValue<string>(nameof(FormattedAddressLine09));
            set => SetValue(nameof(FormattedAddressLine09), value);
        }

        public string FormattedAddressLine10
        {
            get => GetValue<string>(nameof(FormattedAddressLine10));
            set => SetValue(nameof(FormattedAddressLine10), value);
        }

        /// <summary>
        /// For departments, the query's WHERE reduces to 1=0, so the result is always empty.
        /// </summary>
        public static List<InstallationListSerializedItemModel> GetSerializedItems(string ownerCode, bool isDepartment)
        {
            // ownerCode is still bound as ?1 when isDepartment is true, even though the department
            // branch of the query never reads it.
            return ReadSerializedItems(ownerCode, isDepartment);
        }

        /// <summary>
        /// Only top items (the item and serial equal TopItem and TopSerialNumber) are returned. An
        /// item counts as free when it has no installation line, or only lines with status Removed,
        /// which is bound as ?2. The owner matches only when InUseByBusinessPartner is null or
        /// empty, so a business partner in use takes precedence over OwnerCode.
        /// </summary>
        private static List<InstallationListSerializedItemModel> ReadSerializedItems(string ownerCode, bool isDepartment)
        {
            // ?1 appears twice, and both uses take the same ownerCode value. Example with
            // ownerCode "X": a row with InUseByBusinessPartner "X" matches; a row with
            // InUseByBusinessPartner null and OwnerCode "X" matches; a row with
            // InUseByBusinessPartner "Y" and OwnerCode "X" does not. An item whose lines are
            // Removed and ToBeInstalled is excluded, because the ToBeInstalled line satisfies the
            // NOT EXISTS subquery.
            string commandString =
                @"SELECT SIM.ItemCode, SIM.SerialNumber AS SerialNumber, SIM.Description AS Description, SIM.Status as StatusString, SIM.ImageStandardUUId AS ItemSerialImageStandardUUId, SIM.LocationInformation, ITM.Description AS ItemDescription, ITM.ImageStandardUUId AS ItemImageStandardUUId, ADR.Name AS AddressName, ADR.FullAddress AS FullAddress, ADR.Telephone, ADR.FormattedAddressLine01, ADR.FormattedAddressLine02, ADR.FormattedAddressLine03, ADR.FormattedAddressLine04, ADR.FormattedAddressLine05, ADR.FormattedAddressLine06, ADR.FormattedAddressLine07, ADR.FormattedAddressLine08, ADR.FormattedAddressLine09, ADR.FormattedAddressLine10 " +
                @"FROM SerializedItem AS SIM " +
                @"LEFT JOIN Item AS ITM ON SIM.ItemCode = ITM.ItemCode " +
                @"LEFT JOIN Address AS ADR ON ADR.AddressCode = SIM.LocationAddressCode " +
                @"WHERE " +
                $"{(!isDepartment ? "(SIM.InUseByBusinessPartner = ?1 OR ((SIM.InUseByBusinessPartner IS NULL OR SIM.InUseByBusinessPartner = '') AND SIM.OwnerCode = ?1 ))" : "1=0")} AND SIM.ItemCode = SIM.TopItem AND SIM.SerialNumber = SIM.TopSerialNumber AND NOT EXISTS (" +
                @"SELECT INS.Line " +
                @"FROM Installation AS INS " +
                @"WHERE SIM.ItemCode = INS.Item AND SIM.SerialNumber = INS.SerialNumber " +
                $"AND INS.Status <> ?2) " +
                @"ORDER BY SIM.ItemCode, SIM.SerialNumber";

            // EnumToLnString turns Removed into the same string form that Installation.Status
            // stores, so the <> comparison in the subquery tests like against like. Rows come back
            // ordered by ItemCode, then SerialNumber.
            return CommonAppCore.DataConnection.Query<InstallationListSerializedItemModel>(commandString, ownerCode, Common.Utils.EnumToLnString(InstallationStatus.Removed));
        }
    }
}
