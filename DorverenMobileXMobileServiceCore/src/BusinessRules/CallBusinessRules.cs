/*
 * Decides which call fields and actions are permitted from the call status, builds lookup lists
 * for pickers, and fills default values on new calls. Serial-number editing builds on
 * IsEditAllowed, and the expected problem and solution defaults are copied only when the code
 * appears in the matching filtered lookup list. Every list method wraps its source in a new
 * ObservableCollection on each call, so callers changing a list do not change the AppCore caches.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using static Dorveren.MobileX.MobileService.Core.Entities.Call;
using Dorveren.MobileX.MobileService.Core.Models;
using System.Collections.ObjectModel;
using System.Linq;
using Dorveren.MobileX.Common.Lib;

// ReSharper disable once CheckNamespace
namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    public class CallBusinessRules
    {
        /// <summary>
        /// A null model is not editable; only the Assign, Process and Regist statuses allow
        /// editing.
        /// </summary>
        public static bool IsEditAllowed(CallModel callModel)
        {
            var allowed = false;

            if (callModel != null)
            {
                if (callModel.CallStatus == Status.Assign
                    || callModel.CallStatus == Status.Process
                    || callModel.CallStatus == Status.Regist)
                {
                    allowed = true;
                }
            }
            return allowed;
        }

        /// <summary>
        /// Check if the Serial Number is editable.
        /// </summary>
        /// <param name="callModel">The callModel being edited</param>
        /// <returns>True if the Serial number is editable</returns>
        public static bool IsSerialNumberEditable(CallModel callModel)
        {
            var isEditable = false;

            if (callModel != null)
            {
                // The serial number is editable only while no item code is set or the item is
                // serialized, and the call itself is still editable.
                if (string.IsNullOrWhiteSpace(callModel.ItemCode) || callModel.IsItemSerialized)
                {
                    if (IsEditAllowed(callModel))
                    {
                        isEditable = true;
                    }
                }
            }

            return isEditable;
        }

        /// <summary>
        /// Check if the Reported Time is editable.
        /// </summary>
        /// <param name="callModel">The callModel being edited</param>
        /// <returns>True if the ReportedTime is editable</returns>
        public static bool IsReportedTimeEditable(CallModel callModel)
        {
            // A call code of nine characters or fewer makes the reported time read-only. Example:
            // "123456789" gives false, while "1234567890" gives true. A null model or a null code
            // leaves it editable.
            if (callModel?.CallCode != null && callModel.CallCode.Length <= 9)
                return false;
            return true;
        }


        /// <summary>
        /// Determines if the Call object can be deleted.
        /// </summary>
        /// <param name="callModel">The CallModel model</param>
        /// <returns>True if yes, false if not</returns>
        public static bool CanDelete(CallModel callModel)
        {
            var canBeDeleted = false;
            
            // Only a call in Regist status can be deleted; a null model gives false.
            if (callModel != null && callModel.CallStatus == Status.Regist)
                canBeDeleted = true;
            
            return canBeDeleted;
        }


        /// <summary>
        /// Both properties read the same preference, so expected problem and expected solution are
        /// always switched on or off together.
        /// </summary>
        public static bool IsExpectedProblemApplicable => AppCore.CompanyPreferences.IsDiagnosticsActive;

        public static bool IsExpectedSolutionApplicable => AppCore.CompanyPreferences.IsDiagnosticsActive;


        public static ObservableCollection<CodeDescriptionEntity> GetReferenceActivities()
        {
            return new ObservableCollection<CodeDescriptionEntity>(AppCore.GetCodeDescriptions<ReferenceActivity>());
        }

        public static ObservableCollection<CodeDescriptionEntity> GetBusinessPartners()
        {
            // Keeps only business partners whose Filter1 equals the LN string of the Active
            // status.
            return new ObservableCollection<CodeDescriptionEntity>(AppCore.GetCodeDescriptions<SoldToBusinessPartner>().Where(x =>
                x.Filter1 == SoldToBusinessPartnerStatus.Active.EnumToLnString()));
        }
        public static ObservableCollection<CodeDescriptionEntity> GetExpectedProblems()
        {
            // Keeps only cache entries whose Filter2 is the string "1"; the same filter is used
            // for solutions.
            return new ObservableCollection<CodeDescriptionEntity>(AppCore.ActivityProblemsCache.Where(x => 
                x.Filter2 == "1"));
        }
        public static ObservableCollection<CodeDescriptionEntity> GetExpectedSolutions()
        {
            return new ObservableCollection<CodeDescriptionEntity>(AppCore.ActivitySolutionsCache.Where(x => 
                x.Filter2 == "1"));
        }

        public static void SetDefaultsBasedOnRequiredActivity(CallModel callModel)
        {
            // Effective time, expiry time and duration are always overwritten from the reference
            // activity. The problem and solution codes are copied only when diagnostics is active
            // and the code is in the filtered list; otherwise the model keeps its existing values.
            var requiredActivity = ReferenceActivity.GetReferenceActivity(CommonAppCore.DataConnection, callModel.RequiredActivityCode);
            callModel.ReferenceActivityEffectiveTime = requiredActivity.EffectiveTime;
            callModel.ReferenceActivityExpiryTime = requiredActivity.ExpiryTime;
            callModel.ActivityDuration = requiredActivity.Duration;
            if (IsExpectedProblemApplicable && GetExpectedProblems().Any(x => x.Code == requiredActivity.ProblemCode))
            {
                callModel.ExpectedProblemCode = requiredActivity.ProblemCode;
            }
            if (IsExpectedSolutionApplicable && GetExpectedSolutions().Any(x => x.Code == requiredActivity.SolutionCode))
            {
                callModel.ExpectedSolutionCode = requiredActivity.SolutionCode;
            }
        }

        public static void SetDefaultsForNewCall(CallModel callModel)
        {
            // The reported time is stamped in UTC. The Regist status that follows makes the new
            // call both editable and deletable under the rules above.
            callModel.ReportedTime = new System.DateTime?(System.DateTime.UtcNow);
            callModel.CallStatus = Status.Regist;
        }

        public static string GetTranslatedCallStatus(CallModel callModel)
        {
            // Returns null for a null model rather than throwing.
            if (callModel == null)
                return null;
            // The label is looked up by the status LN string within the "CallStatus" category.
            return CommonAppCore.LabelDictionary[callModel.CallStatus.EnumToLnString(), "CallStatus"].LabelText;
        }
    }
}
