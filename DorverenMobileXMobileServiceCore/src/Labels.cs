namespace Dorveren.MobileX.MobileService.Core
{
    /// <summary>
    /// Label keys of the LabelDictionary; each key is its own name.
    /// </summary>
    public static class Labels
    {
        public const string PlannedStartDateTime = nameof(PlannedStartDateTime);
        public const string PlannedFinishDateTime = nameof(PlannedFinishDateTime);
        public const string Description = nameof(Description);
        public const string RequiredActivity = nameof(RequiredActivity);
        public const string ReportedTime = nameof(ReportedTime);
        public const string EarliestStartTime = nameof(EarliestStartTime);
        public const string LatestFinishTime = nameof(LatestFinishTime);
    }
}
