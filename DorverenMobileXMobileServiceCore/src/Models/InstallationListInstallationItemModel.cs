/*
 * Loads installations with their item, serialized-item and lock details, for list display. The SQL
 * applies the same owner, department or group filters as the group list, plus an optional line
 * number. Rows are ordered by group, then by a computed status rank. GetInstallationItem returns
 * one row by group and line, and GetInstallationItems returns the filtered list.
 */
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.Common.Lib;
using static Dorveren.MobileX.Common.Utils;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class InstallationListInstallationItemModel : InstallationModel, IInstallationKey, IInstallationGroupKey
    {
        public string ItemDescription
        {
            get => GetValue<string>(nameof(ItemDescription));
            set => SetValue(nameof(ItemDescription), value);
        }

        /// <summary>
        /// The value is stored under the key "TopItemImageStandardUUId", not under the property
        /// name. Code that reads that key sees the same value.
        /// </summary>
        public string ItemImageStandardUUId
        {
            get => GetValue<string>("TopItemImageStandardUUId");
            set => SetValue("TopItemImageStandardUUId", value);
        }

        /// <summary>
        /// The value is stored under the key "TopItemSerialImageStandardUUId", not under the
        /// property name.
        /// </summary>
        public string ItemSerialImageStandardUUId
        {
            get => GetValue<string>("TopItemSerialImageStandardUUId");
            set => SetValue("TopItemSerialImageStandardUUId", value);
        }

        public int StatusOrder
        {
            get => GetValue<int>(nameof(StatusOrder));
            set => SetValue(nameof(StatusOrder), value);
        }

        public string SerializedItemDescription
        {
            get => GetValue<string>(nameof(SerializedItemDescription));
            set => SetValue(nameof(SerializedItemDescription), value);
        }

        /// <summary>
        /// This property and SerialStatus share the stored key "SerialStatus". This one gives the
        /// raw string, and SerialStatus gives the same value as an enum.
        /// </summary>
        public string SerialStatusString
        {
            get => GetValue<string>("SerialStatus");
            set => SetValue("SerialStatus", value);
        }

        public SerializedItemStatus SerialStatus
        {
            get => GetEnum<SerializedItemStatus>("SerialStatus");
            set => SetEnum("SerialStatus", value, false);
        }

        public string LocationInformation
        {
            get => GetValue<string>(nameof(LocationInformation));
            set => SetValue(nameof(LocationInformation), value);
        }

        /// <summary>
        /// Returns null when the group has no installation on that line.
        /// </summary>
        public static InstallationListInstallationItemModel GetInstallationItem(string installationGroup, int line)
        {
            return ReadInstallationItems(installationGroup: installationGroup, line: line).FirstOrDefault();
        }

        public static List<InstallationListInstallationItemModel> GetInstallationItems(string ownerCode = null, bool isDepartment = false, string installationGroup = null)
        {
            return ReadInstallationItems(ownerCode, isDepartment, installationGroup);
        }

        /// <summary>
        /// StatusOrder ranks Installed 1, ToBeInstalled 2, ToBeRemoved 3 and Removed 4. Any other
        /// status gets 0, so it sorts first within its group. The inner JOIN on InstallationGroup
        /// drops installations whose group row is missing. HasLock is 1 when a LockIndicator
        /// matches both the group and this installation's Pk. The group-code clause is chosen by
        /// whether line is set, so only one of the two group clauses is ever added.
        /// </summary>
        private static List<InstallationListInstallationItemModel> ReadInstallationItems(string ownerCode = null, bool isDepartment = false, string installationGroup = null, int? line = null)
        {
            string commandString =
                $"SELECT  INS.InstallationGroupCode, INS.Line, INS.Item, INS.SerialNumber, INS.NumberOfItems, INS.Status, INS.StatusTime, INS.LocalChangeTime, INS.UpSyncQueueId, ITM.Description, ITM.ImageStandardUUId AS ItemImageStandardUUId, SIM.Description AS SerializedItemDescription, SIM.Status as SerialStatusString, SIM.ImageStandardUUId AS ItemSerialImageStandardUUId, SIM.LocationInformation, CASE WHEN LIR.Id IS NULL THEN 0 ELSE 1 END AS HasLock, " +
                $"CASE INS.STATUS " +
                $"    WHEN '{Common.Utils.EnumToLnString(InstallationStatus.Installed)}' THEN 1 " +
                $"    WHEN '{Common.Utils.EnumToLnString(InstallationStatus.ToBeInstalled)}' THEN 2 " +
                $"    WHEN '{Common.Utils.EnumToLnString(InstallationStatus.ToBeRemoved)}' THEN 3 " +
                $"    WHEN '{Common.Utils.EnumToLnString(InstallationStatus.Removed)}' THEN 4 " +
                $"    ELSE 0 " +
                $"END AS StatusOrder " +
                $"FROM Installation AS INS " +
                $"JOIN InstallationGroup AS ING ON INS.InstallationGroupCode = ING.InstallationGroupCode " +
                $" " +
                $"LEFT JOIN Item AS ITM ON INS.Item = ITM.ItemCode " +
                $"LEFT JOIN SerializedItem AS SIM ON INS.Item = SIM.ItemCode AND INS.SerialNumber = SIM.SerialNumber " +
                $"LEFT JOIN LockIndicator AS LIR ON LIR.ObjectType = 'InstallationGroup' AND LIR.ObjectPk = ING.InstallationGroupCode " +
                $"     AND LIR.EntityType = 'Installation' AND LIR.EntityPk = INS.Pk"
                + @" WHERE 1 = 1 "
                + $"{(!isDepartment && ownerCode != null ? " AND (ING.InUseByBusinessPartner = ?1 OR ING.Owner = ?1)" : "")} "
                + $"{(isDepartment && ownerCode != null ? "AND (ING.Department = ?1)" : "")} "
                + $"{(installationGroup != null && line == null ? "AND ING.InstallationGroupCode = ?1" : "")} "
                + $"{(installationGroup != null && line != null ? "AND ING.InstallationGroupCode = ?1 AND INS.Line = ?2" : "")} "
                + $"ORDER BY INS.InstallationGroupCode, StatusOrder, INS.Item, INS.SerialNumber";

            // ownerCode takes priority. Its query binds only ?1.
            if (ownerCode != null)
            {
                return CommonAppCore.DataConnection.Query<InstallationListInstallationItemModel>(commandString, ownerCode);
            }

            if(installationGroup != null && line == null)
            {
                return CommonAppCore.DataConnection.Query<InstallationListInstallationItemModel>(commandString, installationGroup);
            }

            // line is bound to ?2, next to the group code in ?1.
            if (installationGroup != null && line != null)
            {
                return CommonAppCore.DataConnection.Query<InstallationListInstallationItemModel>(commandString, installationGroup, line);
            }

            // With neither an owner nor a group, no query runs and an empty list is returned.
            return new List<InstallationListInstallationItemModel>();
        }
    }
}
