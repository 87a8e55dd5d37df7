/*
 * Scope of a down sync: all data, transactional data, parse only, or objects from the down-sync
 * queue.
 */
namespace Dorveren.MobileX.Common.Sync
{
	public enum DownSyncAction
	{
		AllData,
		TransactionalData,
		ParseOnly,
        ObjectsFromDownSyncQueue
	}
}
