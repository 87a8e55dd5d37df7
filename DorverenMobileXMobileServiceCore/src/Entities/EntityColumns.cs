namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Table names for SQL text.
    /// </summary>
    public static class EntityTable
    {
        public const string Call = nameof(Entities.Call);
        public const string UpSyncQueue = nameof(Common.Entities.UpSyncQueue);
    }

    /// <summary>
    /// Column names shared by the submittable tables, for SQL text.
    /// </summary>
    public static class EntityColumn
    {
        public const string UpSyncQueueId = nameof(UpSyncQueueId);
        public const string LocalChangeTime = nameof(LocalChangeTime);
    }

    /// <summary>
    /// Column and property names of Assignment, for SQL text, dirty checks and errors.
    /// </summary>
    public static class Assignment_
    {
        public const string Pk = nameof(Pk);
        public const string ServiceOrderCode = nameof(ServiceOrderCode);
        public const string ActivityLineNumber = nameof(ActivityLineNumber);
        public const string AssignmentLineNumber = nameof(AssignmentLineNumber);
        public const string AssignmentStatus = nameof(AssignmentStatus);
        public const string ServiceEngineerId = nameof(ServiceEngineerId);
        public const string AssignmentPlannedStartTime = nameof(AssignmentPlannedStartTime);
        public const string AssignmentPlannedFinishTime = nameof(AssignmentPlannedFinishTime);
    }

    /// <summary>
    /// Column names of VisitAssignment.
    /// </summary>
    public static class VisitAssignment_
    {
        public const string VisitId = nameof(VisitId);
        public const string AssignmentPk = nameof(AssignmentPk);
    }

    /// <summary>
    /// Column and property names of Call.
    /// </summary>
    public static class Call_
    {
        public const string Description = nameof(Description);
        public const string Comment = nameof(Comment);
        public const string ReportedTime = nameof(ReportedTime);
        public const string EarliestStartTime = nameof(EarliestStartTime);
        public const string LatestFinishTime = nameof(LatestFinishTime);
    }

    /// <summary>
    /// Name of the item reference's serialized flag.
    /// </summary>
    public static class ItemReference_
    {
        public const string IsItemSerialized = nameof(IsItemSerialized);
    }

    /// <summary>
    /// Name of the asset reference's lock flag.
    /// </summary>
    public static class AssetReference_
    {
        public const string HasLock = nameof(HasLock);
    }
}
