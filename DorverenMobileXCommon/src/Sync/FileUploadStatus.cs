/*
 * Upload progress and outcome: Undetermined is zero, followed by the progress states, success,
 * user cancel and several error kinds.
 */
namespace Dorveren.MobileX.Common.Sync
{
    public enum FileUploadStatus
    {
        Undetermined,
        Started,
        InProgress,
        Success,
        CancelledByUser,
        ConnectionError,
        NoConnection,
        ConnectionLost,
        LogicalError,
        LogicalConnectionError,
        SystemError
    }
}
