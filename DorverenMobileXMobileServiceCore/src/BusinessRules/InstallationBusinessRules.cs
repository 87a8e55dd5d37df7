/*
 * Static checks on an installation model that gate editing, removal and deletion, each giving
 * false for null input, plus a lookup that returns the installation group of a non-removed
 * installation with a given item and serial number, optionally ignoring one installation by its Pk
 * value.
 */
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
   public class InstallationBusinessRules
   {
      /// <summary>
      /// Editable only when present and in Installed status; any other status, or null, gives
      /// false.
      /// </summary>
      public static bool CanInstallationBeEdited(InstallationModel installation)
      {
         bool canBeEdited = false;
         if (installation != null)
         {
            canBeEdited = true;
            if (installation.Status != InstallationStatus.Installed)
            {
               canBeEdited = false;
            }
         }
         return canBeEdited;
      }

      public static bool CanInstallationBeDeleted(InstallationModel installation)
      {
         if (installation == null)
         {
            return false;
         }

         // Deletion needs both a Line that IsLocallyCreated accepts and a null UpSyncQueueId;
         // either one alone gives false.
         if (Common.Model.IsLocallyCreated(installation.Line) && installation.UpSyncQueueId == null)
         {
            return true;
         }
         return false;
      }

      public static bool CanInstallationBeRemoved(InstallationModel installation)
      {
         if (installation == null)
         {
            return false;
         }

         if(installation.Status == InstallationStatus.Installed)
         {
            return true;
         }
         return false;
      }

      public static InstallationGroup ExistsSerializedItemInstallation(IDataConnection connection, string itemCode, string serialNumber, string excludeInstallation = null)
      {
         // The ?4 condition is added only when excludeInstallation is given, so the argument count
         // in each Query call below matches the placeholders; LIMIT 1 keeps at most one group.
         string query = "SELECT ING.* FROM Installation as INS JOIN InstallationGroup AS ING ON INS.InstallationGroupCode = ING.InstallationGroupCode " +
            $" WHERE INS.Item = ?1 AND INS.SerialNumber = ?2 AND INS.Status <> ?3 {(excludeInstallation != null ? "AND INS.Pk <> ?4" : "")} LIMIT 1";
         InstallationGroup installation = null;
         if(excludeInstallation == null)
         {
            // Removed is compared in its EnumToLnString form, and FirstOrDefault yields null when
            // no row matches.
            installation = connection.Query<InstallationGroup>(query, itemCode, serialNumber, Utils.EnumToLnString(InstallationStatus.Removed)).FirstOrDefault();
         }
         else
         {
            installation = connection.Query<InstallationGroup>(query, itemCode, serialNumber, Utils.EnumToLnString(InstallationStatus.Removed), excludeInstallation).FirstOrDefault();
         }
         return installation;
      }
   }
}
