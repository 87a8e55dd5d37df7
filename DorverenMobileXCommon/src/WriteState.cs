/*
 * Outcome codes for a write: Written and NotWritten first, then skipped writes such as NotDirty,
 * then validation, concurrency, constraint and consistency failures. Written is zero, so an unset
 * WriteState reads as Written.
 */
namespace Dorveren.MobileX.Common
{
    public enum WriteState
    {
        Written, NotWritten, NotDirty, DeletedByNoSignificantValue, NothingToWrite, NoUniqueWrite, NoUpdatableRecordFound, NoParentRecordFound, NotValid,
        AffectedRowCount, Concurrency, ConcurrencyError, Concurrency_conflict, Conflict, ConflictHighLogical, ConstraintViolation,
        DatabaseInconsistency, Deleted, Foreign_key_constraint_failed, Inconsistent, InconsistentDBError, InconsistentDatabase, Merge,
        MissingMasterData, OptimisticLockFailure, OriginalObjectHasChanged, PrimaryKeyConstraintFailed, RecordChangedOrDeleted,
        RefreshRequired, Stale, WriteFailedConCurrencyConflict
    }
}
