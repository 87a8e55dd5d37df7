namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Property-bag keys and object types that models pass by name.
    /// </summary>
    public static class DataPropertyName
    {
        public const string AssignmentPlannedTravelStartTime = "AssignmentPlannedTravelStartTime";
        public const string AssignmentPlannedTravelStartDisplayTime = "AssignmentPlannedTravelStartDisplayTime";
        public const string StartTime = "StartTime";
        public const string ServiceOrder = "ServiceOrder";
    }
}
