/*
 * Exposes the mobile service company settings as typed properties and methods over the base
 * class's text and integer preference lookups. Most yes/no flags follow one of two conventions.
 * Permissive flags are true unless the stored text equals "no", ignoring case, so null, empty or
 * any other text enables them. Strict flags are true only for "yes". Methods that take an office
 * read through GetTextPreferenceForOffice, while the properties read company-wide values, and two
 * enum settings are parsed with ParseLnEnum using a fixed fallback.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using static Dorveren.MobileX.Common.Utils;

namespace Dorveren.MobileX.MobileService.Core.App {
    /// <summary>
    /// Represents all company preferences that regard Mobile Service_5.0.
    /// </summary>
    public class CompanyPreferences : CommonCompanyPreferences {
        #region Constants

        /// <summary>
        /// Both the getter and the setter of BackendServiceEngineerId use this key, so renaming it
        /// changes which stored preference the engineer id comes from.
        /// </summary>
        public const string BACKEND_SERVICE_ENGINEER_KEY = "BackendServiceEngineerId"; //$NON-NLS-1$

        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new CompanyPreferences for the specified connection.
        /// </summary>
        /// <param name="connection">the database connection to use</param>
        ///  <param name="initialize">whether to initialize all cached data</param>
        public CompanyPreferences(IDataConnection connection, bool initialize = false) : base(connection, initialize) {
        }

        #endregion

        #region App-specific Properties

        #region Service Engineer

        /// <summary>
        /// Read-write, unlike most properties here; the setter stores the value through
        /// SetTextPreference under the same key the getter reads.
        /// </summary>
        public string BackendServiceEngineerId {
            get { return GetTextPreference(BACKEND_SERVICE_ENGINEER_KEY); }
            set { SetTextPreference(BACKEND_SERVICE_ENGINEER_KEY, value); }
        }

        /// <summary>
        /// The preference for the service engineer Id.
        /// </summary>
        public string ServiceEngineerId {
            // Read-only alias of BackendServiceEngineerId; any assignment must go through
            // BackendServiceEngineerId.
            get { return BackendServiceEngineerId; }
        }

        /// <summary>
        /// Overrides the base UserReference so that wherever the base class uses the user
        /// reference, it gets the backend service engineer id.
        /// </summary>
        public override string UserReference {
            get { return ServiceEngineerId; }
        }

        #endregion

        #region Used In Commands (Interface to MssCore)

        /// <summary>
        /// Returns the raw office-scoped text unchanged; how an office value relates to a
        /// company-wide one is decided inside GetTextPreferenceForOffice.
        /// </summary>
        public string GetDefaultLaborType(string office) {
            return GetTextPreferenceForOffice("DefaultLaborType", office);
        }

        public string GetTravelDistanceUnit(string office) {
            return GetTextPreferenceForOffice("TravelDistanceUnit", office);
        }

        public string GetTravelTaskCode(string office) {
            return GetTextPreferenceForOffice("TravelTaskCode", office);
        }

        /// <summary>
        /// Permissive check on an office-scoped value: "no" or "NO" gives false, while null, "",
        /// "yes" or any other text gives true.
        /// </summary>
        public bool IsCreatingTravelDistanceLinesAllowed(string office) {
            return !string.Equals(GetTextPreferenceForOffice("TravelDistanceLines", office), "no", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same permissive rule as the distance lines, applied to the TravelTimeLines key.
        /// </summary>
        public bool IsCreatingTravelTimeLinesAllowed(string office) {
            return !string.Equals(GetTextPreferenceForOffice("TravelTimeLines", office), "no", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strict check: only "yes" in any casing gives true, so an unset value makes the estimated
        /// travel line optional.
        /// </summary>
        public bool IsEstimatedTravelLineMandatory(string office) {
            return string.Equals(GetTextPreferenceForOffice("TravelLineIsMandatory", office), "yes", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Permissive check that reads the TravelCalloutLines key.
        /// </summary>
        public bool IsCreatingCalloutLinesAllowed(string office) {
            return !string.Equals(GetTextPreferenceForOffice("TravelCalloutLines", office), "no", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the office-scoped text without turning it into a bool.
        /// </summary>
        private string GenerateTravelLines(string office) {
            return GetTextPreferenceForOffice("GenerateTravelLines", office);
        }

        private string UseInspections {
            get { return GetTextPreference("UseInspections"); }
        }

        /// <summary>
        /// Strict check on the company-wide UseInspections text; null or anything but "yes" gives
        /// false.
        /// </summary>
        public bool IsUsingInspectonsAllowed {
            get { return string.Equals(UseInspections, "yes", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string LotControlInUse {
            get { return GetTextPreference("LotControlInUse"); }
        }

        /// <summary>
        /// Strict: lot control counts as in use only when the stored text is "yes".
        /// </summary>
        public bool IsLotControlInUse {
            get { return string.Equals(LotControlInUse, "yes", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string UseDiagnostics {
            get { return GetTextPreference("UseDiagnostics"); }
        }

        /// <summary>
        /// Permissive: diagnostics are active unless the text is "no".
        /// </summary>
        public bool IsDiagnosticsActive {
            get {
                bool isActive = false;
                // Reads UseDiagnostics through the instance held in AppCore.CompanyPreferences
                // rather than through this object, so the result follows that shared instance even
                // when called on another CompanyPreferences.
                if (!string.Equals(AppCore.CompanyPreferences.UseDiagnostics, "no", System.StringComparison.OrdinalIgnoreCase)) {
                    isActive = true;
                }
                return isActive;
            }
        }
        #endregion

        #region Used Widely

        public string ServiceDepartment {
            get { return GetTextPreference("ServiceDepartment"); }
            set { SetTextPreference("ServiceDepartment", value); }
        }

        /// <summary>
        /// Nullable, so callers must handle the case where GetIntegerPreference yields no number.
        /// </summary>
        public int? FinancialCompany {
            get { return GetIntegerPreference("FinancialCompany"); }
            set { SetIntegerPreference("FinancialCompany", value); }
        }

        public string LocalCurrency {
            get { return GetTextPreference("LocalCurrency"); }
            set { SetTextPreference("LocalCurrency", value); }
        }

        public string LocalCurrencyDisplayFormat {
            get { return GetTextPreference("LocalCurrencyDisplayFormat"); }
            set { SetTextPreference("LocalCurrencyDisplayFormat", value); }
        }

        public string UserLanguageCode {
            get { return GetTextPreference("UserLanguageCode"); }
            set { SetTextPreference("UserLanguageCode", value); }
        }
        #endregion

        #region Order/Visit

        //------------------- Editor -->
        public string CreateOrder {
            // Exposed as raw text; IsCreateOrderAllowed below applies the permissive "no" rule to
            // it.
            get { return GetTextPreference("CreateOrder"); }
        }

        public bool IsCreateOrderAllowed {
            get { return !string.Equals(CreateOrder, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        public string CreateAssignment {
            get { return GetTextPreference("CreateAssignment"); }
        }

        public bool IsCreateAssignmentAllowed {
            get { return !string.Equals(CreateAssignment, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Exposed only as raw text; no bool wrapper interprets it.
        /// </summary>
        public string AcceptAssignment {
            get { return GetTextPreference("AcceptAssignment"); }
        }

        private string ReportCompleteAssignment {
            get { return GetTextPreference("ReportCompleteAssignment"); }
        }

        public bool IsReportCompleteAssignmentsAllowed {
            // Permissive: reporting assignments complete is allowed unless the text is "no".
            get { return !string.Equals(ReportCompleteAssignment, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string ReportCompleteOrder  {
            get { return GetTextPreference("ReportCompleteOrder"); }
        }

        public bool IsReportCompleteOrderAllowed {
            get { return !string.Equals(ReportCompleteOrder, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string HoursRequired  {
            get { return GetTextPreference("HoursRequired"); }
        }

        /// <summary>
        /// Strict: hours are required only when the text is "yes"; null gives false.
        /// </summary>
        public bool AreHoursRequired {
            get { return string.Equals(HoursRequired, "yes", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string ProblemCodeRequired  {
            get { return GetTextPreference("ProblemCodeRequired"); }
        }

        /// <summary>
        /// Strict: a problem code is demanded only for "yes".
        /// </summary>
        public bool IsProblemCodeRequired {
            get { return string.Equals(ProblemCodeRequired, "yes", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string SolutionCodeRequired  {
            get { return GetTextPreference("SolutionCodeRequired"); }
        }

        public bool IsSolutionCodeRequired {
            get { return string.Equals(SolutionCodeRequired, "yes", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string CreateMaterialLine {
            get { return GetTextPreference("CreateMaterialLine"); }
        }

        /// <summary>
        /// Permissive: material lines may be created unless the text is "no".
        /// </summary>
        public bool CanCreateMaterialLine {
            get { return !string.Equals(CreateMaterialLine, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string CreateOtherLine {
            get { return GetTextPreference("CreateOtherLine"); }
        }

        public bool IsCreatingOtherLinesAllowed {
            get { return !string.Equals(CreateOtherLine, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string CreateTravelLine {
            get { return GetTextPreference("CreateTravelLine"); }
        }

        /// <summary>
        /// Combines the company-wide CreateTravelLine (permissive) with the office-scoped
        /// TravelTotalLines, which must be exactly "no". Example: CreateTravelLine null with
        /// TravelTotalLines "No" gives true; TravelTotalLines null gives false; CreateTravelLine
        /// "no" gives false whatever TravelTotalLines holds.
        /// </summary>
        public bool IsCreatingTravelLinesAllowed(string office) {
            string createTravelTotalLines = GetTextPreferenceForOffice("TravelTotalLines", office);

            // Both conditions must hold; either one failing falls through to return false.
            if (!string.Equals(CreateTravelLine, "no", System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(createTravelTotalLines, "no", System.StringComparison.OrdinalIgnoreCase))  {
                return true;
            }
            return false;
        }

        private string LaborLineIsMandatory {
            get { return GetTextPreference("LaborLineIsMandatory"); }
        }

        public string MeasuredValueDisplayFormat {
            get { return GetTextPreference("MeasuredValueDisplayFormat"); }
        }

        /// <summary>
        /// Office-scoped raw text, returned without interpretation.
        /// </summary>
        public string GetServiceTypeManualOrder(string office) {
            return GetTextPreferenceForOffice("ServiceTypeManualOrder", office);
        }

        //------------------- Planning -->

        public bool IsNewTaskAllowed {
            // Unlike the permissive flags, this is true only when LaborLineIsMandatory is exactly
            // "no", ignoring case; an unset value gives false, so new tasks are not allowed by
            // default.
            get { return string.Equals(LaborLineIsMandatory, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        //------------------- Labor Editor -->

        private string RegisterHours {
            get { return GetTextPreference("RegisterHours"); }
        }

        /// <summary>
        /// Permissive: hour registration is allowed unless RegisterHours is "no".
        /// </summary>
        public bool IsRegisterHoursAllowed {
            get { return !string.Equals(RegisterHours, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        //------------------- Material Editor -->

        public string ChangeCostPrice {
            // Returned as raw text; no bool interpretation is applied here.
            get { return GetTextPreference("ChangeCostPrice"); }
        }

        private string UseAllWarehouses {
            get { return GetTextPreference("UseAllWarehouses"); }
        }

        /// <summary>
        /// Permissive: all warehouses may be used unless the text is "no".
        /// </summary>
        public bool CanUseAllWarehouses {
            get { return !string.Equals(UseAllWarehouses, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        //------------------- Visits Planner -->
        private string RescheduleVisits {
            get { return GetTextPreference("RescheduleVisits"); }
        }

        /// <summary>
        /// Permissive: visits may be rescheduled unless the text is "no".
        /// </summary>
        public bool CanRescheduleVisits {
            get { return !string.Equals(RescheduleVisits, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        //------------------- MATERIAL SUBMISSION -->
        private string ExternalOwnershipImplemented {
            get { return GetTextPreference("ExternalOwnershipImplemented"); }
        }

        /// <summary>
        /// Strict: external ownership counts as implemented only for "yes".
        /// </summary>
        public bool IsExternalOwnershipImplemented {
            get { return string.Equals(ExternalOwnershipImplemented, "yes", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string CreateSerials {
            get { return GetTextPreference("CreateSerials"); }
        }

        /// <summary>
        /// Permissive: serial creation is allowed unless the text is "no".
        /// </summary>
        public bool IsCreatingSerialsAllowed {
            get { return !string.Equals(CreateSerials, "no", System.StringComparison.OrdinalIgnoreCase); }
        }
        
        private string UpdateInstallationGroups {
            get { return GetTextPreference("UpdateInstallationGroups"); }
        }

        /// <summary>
        /// Strict: installation groups are updated only when the text is "yes".
        /// </summary>
        public bool IsUpdatingInstallationGroupsAllowed {
            get { return string.Equals(UpdateInstallationGroups, "yes", System.StringComparison.OrdinalIgnoreCase); }
        }

        public ChangesIfFinalized AllowChangingFinalizedVisit {
            // Parses the stored text into ChangesIfFinalized with ChangesIfFinalized.No passed as
            // the fallback, so changes to finalized visits default to not allowed.
            get { return ParseLnEnum<ChangesIfFinalized>(GetTextPreference("AllowChangingFinalizedVisit"), ChangesIfFinalized.No); }
        }

        private string UpdatePhysicalBreakdown {
            get { return GetTextPreference("UpdatePhysicalBreakdown"); }
        }

        /// <summary>
        /// Strict: the physical breakdown is updated only for "yes".
        /// </summary>
        public bool IsUpdatingPhysicalBreakdownAllowed {
            get { return string.Equals(UpdatePhysicalBreakdown, "yes", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string UpdatePhysicalBreakdownFromServiceOrderMaterial {
            get { return GetTextPreference("UpdatePhysicalBreakdownFromServiceOrderMaterial"); }
        }

        /// <summary>
        /// Strict, and read from its own key, independent of UpdatePhysicalBreakdown; each flag is
        /// checked separately.
        /// </summary>
        public bool IsUpdatingPhysicalBreakdownFromServiceOrderMaterialAllowed {
            get { return string.Equals(UpdatePhysicalBreakdownFromServiceOrderMaterial, "yes", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string MaterialSourceFromCarIsAllowed {
            get { return GetTextPreference("MaterialSourceFromCarIsAllowed"); }
        }

        /// <summary>
        /// The material source checks from here to the return checks all use the permissive rule,
        /// so each source is offered unless its own key holds "no".
        /// </summary>
        public bool IsMaterialSourceFromCarAllowed {
            get { return !string.Equals(MaterialSourceFromCarIsAllowed, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string MaterialSourceFromCustomersInventoryIsAllowed {
            get { return GetTextPreference("MaterialSourceFromCustomersInventoryIsAllowed"); }
        }

        public bool IsMaterialSourceFromCustomersInventoryAllowed {
            get { return !string.Equals(MaterialSourceFromCustomersInventoryIsAllowed, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string MaterialSourceOnLocationIsAllowed {
            get { return GetTextPreference("MaterialSourceOnLocationIsAllowed"); }
        }

        public bool IsMaterialSourceOnLocationAllowed {
            get { return !string.Equals(MaterialSourceOnLocationIsAllowed, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string MaterialSourceOnOrderToLocationIsAllowed {
            get { return GetTextPreference("MaterialSourceOnOrderToLocationIsAllowed"); }
        }

        public bool IsMaterialSourceOnOrderToLocationAllowed {
            get { return !string.Equals(MaterialSourceOnOrderToLocationIsAllowed, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string MaterialSourceOnOrderToServiceCarIsAllowed {
            get { return GetTextPreference("MaterialSourceOnOrderToServiceCarIsAllowed"); }
        }

        public bool IsMaterialSourceOnOrderToServiceCarAllowed {
            get { return !string.Equals(MaterialSourceOnOrderToServiceCarIsAllowed, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string MaterialSourceLocalPurchaseIsAllowed {
            get { return GetTextPreference("MaterialSourceLocalPurchaseIsAllowed"); }
        }

        public bool IsMaterialSourceLocalPurchaseAllowed {
            get { return !string.Equals(MaterialSourceLocalPurchaseIsAllowed, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string MaterialSourceFromRentalIsAllowed {
            get { return GetTextPreference("MaterialSourceFromRentalIsAllowed"); }
        }

        public bool IsMaterialSourceFromRentalAllowed {
            get { return !string.Equals(MaterialSourceFromRentalIsAllowed, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string MaterialReturnByCarIsAllowed {
            get { return GetTextPreference("MaterialReturnByCarIsAllowed"); }
        }

        /// <summary>
        /// The material return checks use the same permissive rule as the source checks: only "no"
        /// disables a return path.
        /// </summary>
        public bool IsMaterialReturnByCarAllowed {
            get { return !string.Equals(MaterialReturnByCarIsAllowed, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string MaterialReturnFromLocationIsAllowed {
            get { return GetTextPreference("MaterialReturnFromLocationIsAllowed"); }
        }

        public bool IsMaterialReturnFromLocationAllowed {
            get { return !string.Equals(MaterialReturnFromLocationIsAllowed, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        private string MaterialReturnToScrapIsAllowed {
            get { return GetTextPreference("MaterialReturnToScrapIsAllowed"); }
        }

        public bool IsMaterialReturnToScrapAllowed {
            get { return !string.Equals(MaterialReturnToScrapIsAllowed, "no", System.StringComparison.OrdinalIgnoreCase); }
        }

        #endregion

        #region Finance/Cost

        public bool ShowCostedServiceOrders(string office) {
            // Strict office-scoped check: costed service orders are shown only when the office
            // value is "yes".
            return string.Equals(GetTextPreferenceForOffice("ShowCostedServiceOrders", office), "yes", System.StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Reports

        public VisitReportSigning GetVisitReportSigningByCustomer(string office) {
            // Falls back to VisitReportSigning.Mandatory through ParseLnEnum, so customer signing
            // is mandatory by default.
            return ParseLnEnum<VisitReportSigning>(GetTextPreferenceForOffice("VisitReportSigningByCustomer", office), VisitReportSigning.Mandatory);
        }

        public VisitReportSigning GetVisitReportSigningByEngineer(string office) {
            // Reads VisitReportSigningByServiceEngineer and uses the same Mandatory fallback as
            // the customer variant.
            return ParseLnEnum<VisitReportSigning>(GetTextPreferenceForOffice("VisitReportSigningByServiceEngineer", office), VisitReportSigning.Mandatory);
        }
        #endregion

        #region Custom Enums

        // This enum must correspond exactly to the LN Report String Set S_AlterationsAfterChecking
        public enum ChangesIfFinalized {
            /// <summary>
            /// No is the fallback member AllowChangingFinalizedVisit passes to ParseLnEnum.
            /// </summary>
            No,
            Yes
        }

#endregion

#endregion

    }
}
