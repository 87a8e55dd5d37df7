using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common
{
	/// <summary>
	///     Contains methods for manipulating history:
	///         - inserting or updating a new history entity
	/// </summary>
	public static class History
	{
		/// <summary>
		///     UNIQUE INSERT CURRENTLY USED ONLY IN SHOP FLOOR SUSPEND, BEFORE MAKING ANY CHANGES THIS BEHAVIOR HAS TO BE TAKEN INTO CONSIDERATION
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <typeparam name="H"></typeparam>
		/// <param name="connection"></param>
		/// <param name="changedData"></param>
		/// <param name="historyAction"></param>
		/// <returns></returns>
		public static WriteResult UniqueInsert<T, H>(IDataConnection connection, T changedData, HistoryAction historyAction = HistoryAction.Unknown) where T : TransactionalEntity, new()
																																	  where H : UpdatableEntity, IHistory, new()
		{
			var result = new WriteResult();

			// The table name is built from both type names, e.g. "Order_OrderHistory"; one row
			// with the same Pk is enough to skip the insert.
			string sqlCommand = string.Format("SELECT * FROM {0}_{1} WHERE Pk=?", typeof(T).Name, typeof(H).Name);

			// Only the row count is used, so the rows are mapped to LockIndicator just to count
			// them.
			if (connection.Query<LockIndicator>(sqlCommand, changedData.Pk).Count == 0)
			{
				// When a history row for this Pk already exists an empty WriteResult is returned,
				// with no Id set.
				result = History.Insert<T, H>(connection, changedData, historyAction);
			}
			
			return result;
		}

		/// <summary>
		///     Inserts a new history entity corresponding to the passed transactional entity.
		///     Also sets three main properties of the new history entity: action indicator and TimeStamp.
		/// </summary>
		/// <typeparam name="T">Transactional entity</typeparam>
		/// <typeparam name="H">History entity corresponding to the transactional one</typeparam>
		/// <param name="connection"></param>
		/// <param name="changedData"></param>
		/// <returns></returns>
		public static WriteResult Insert<T,H>(IDataConnection connection, T changedData, HistoryAction historyAction = HistoryAction.Unknown) where T : TransactionalEntity, new()
																														              where H : UpdatableEntity, IHistory, new()
		{
			var result = new WriteResult();

			H historyData = connection.CreateEntity<H, T>();
			// An entity that was read from the database is recorded from its stored copy as an
			// update; any other entity is recorded as new, from its logical key values.
			if (changedData.PropertyBag.PropertyBagState == EntityState.Read)
			{
				historyData = connection.Read<T, H>(changedData.Pk);
				// The read history row is marked as new so that it is inserted as a new row and
				// the earlier row is not overwritten.
				historyData.PropertyBag.PropertyBagState = EntityState.New;
				historyData.Action = historyAction == HistoryAction.Unknown ? HistoryAction.Update : historyAction;
			}
			else
			{
				historyData.Pk = changedData.Pk;
				historyData.MetaData = CommonAppCore.TableTemplateDictionary[typeof(T).Name];
				historyData.FillLogicalKeyValues(changedData);
				historyData.Action = HistoryAction.New;
			}

			// The timestamp is in UTC.
			historyData.TimeStamp = DateTimeUtils.GetUtcNow();

			connection.Insert(historyData);
			// HistoryId is read after the insert, since it is only assigned by the insert.
			result.Id = historyData.HistoryId;

			return result;
		}
		
	}
}
