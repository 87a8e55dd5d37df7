
namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// A WriteResult holds state etc for a write to a document.
    /// </summary>
    public class WriteResult : CommitResult
    {
        public WriteResult()
        {
            // A new result counts as successful until a state other than Written, NotDirty or
            // DeletedByNoSignificantValue is set.
            WriteState = WriteState.NotDirty;
        }

        public WriteResult(Common.WriteState writeState) : this()
        {
            WriteState = writeState;
        }

        public WriteState WriteState { get; set; }
        public int HistoryId { get; set; }

        /// <summary>
        /// Number of documents written by a received sync request
        /// </summary>
        public int RecordsWritten { get; set; }

        public override bool IsSuccessful {
            get
            {
                return ((WriteState == Common.WriteState.Written) ||
                        (WriteState == Common.WriteState.NotDirty) ||
                        (WriteState == Common.WriteState.DeletedByNoSignificantValue));
            }
            // The setter ignores its value; success is derived only from WriteState.
            set { }
        }

    }

    // Generic write result used for additional information
    public class WriteResult<T> : WriteResult
    {
        public T ExtraInfo { get; set; }
    }

    // Generic wrapper around WriteResult for returning it from an async call
    public class WriteResultArgs
    {
        public WriteResultArgs(WriteResult writeResult)
        {
            WriteResult = writeResult;
        }
        
        public WriteResult WriteResult { get; set; }
    }

}
