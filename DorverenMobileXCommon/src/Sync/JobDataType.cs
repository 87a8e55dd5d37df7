/*
 * Category of data a sync job handles: master, transactional, history or logical.
 */
namespace Dorveren.MobileX.Common.Sync
{
    public enum JobDataType
    {
        MasterData,
        TransactionalData,
        HistoryData,
        LogicalData
    }
}
