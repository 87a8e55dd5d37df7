namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Written is the only success value; every other member is a reason nothing was written.
    /// </summary>
    public enum WriteState
    {
        Written, NotWritten, NotDirty, DeletedByNoSignificantValue, NothingToWrite, NoUniqueWrite, NoUpdatableRecordFound, NoParentRecordFound, NotValid
    }
}
