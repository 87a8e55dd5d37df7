/*
 * Carries a background job's processed record count and cancellation flag.
 */
namespace Dorveren.MobileX.Common.Sync
{
    public class BackgroundJobResult
    {
        public int ProcessedRecords { get; set; }
        public bool IsCancelled { get; set; }
    }
}
