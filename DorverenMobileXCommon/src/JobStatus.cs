/*
 * Job lifecycle from Pending through Success, Error or CallbackError.
 */
namespace Dorveren.MobileX.Common
{
    public enum JobStatus
    {
        Pending,
        Waiting, 
        Running,
        Success, 
        Error,
        CallbackError
    }
}
