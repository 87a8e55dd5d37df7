/*
 * Stores the schema version of each of three databases as an integer row in DatabaseInfo, found by
 * a fixed key string for each DatabaseType. Reading maps the type to its key and returns the row's
 * integer. Writing updates the existing row, or creates one with the right key, and then writes it
 * through the given connection.
 */
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common
{
	public class StoredVersion : DatabaseInfo
	{
		private const string COMMON_DATABASE_VERSION_KEY = "CommonDatabaseVersion";
		private const string PREFERENCE_DATABASE_VERSION_KEY = "PreferenceDatabaseVersion";
		private const string APP_SPECIFIC_DATABASE_VERSION_KEY = "AppSpecificDatabaseVersion";

		public static int GetDataBaseVersion(IDataConnection connection, DatabaseType dataBaseType)
		{
			DatabaseInfo dbInfo = GetDatabaseInfo(connection, dataBaseType);

			if (dbInfo != null)
			{
				// A missing row and a row with a null IntegerValue both read as 0.
				return dbInfo.IntegerValue.GetValueOrDefault();
			}

			return 0;
		}

		public static void WriteDatabaseVersion(IDataConnection connection, DatabaseType dataBaseType, int newDatabaseVersion)
		{
			DatabaseInfo dbInfo = GetDatabaseInfo(connection, dataBaseType);

			if (dbInfo == null)
			{
				dbInfo = Entity.New<DatabaseInfo>();

				// For a DatabaseType other than these three, the new row gets no key.
				// GetDatabaseInfo also returns null for such a type, so every write of it creates
				// a new row.
				switch (dataBaseType)
				{
					case DatabaseType.Common:
						dbInfo.Key = COMMON_DATABASE_VERSION_KEY;
						break;
					case DatabaseType.Preferences:
						dbInfo.Key = PREFERENCE_DATABASE_VERSION_KEY;
						break;
					case DatabaseType.AppSpecific:
						dbInfo.Key = APP_SPECIFIC_DATABASE_VERSION_KEY;
						break;
				}
			}

			dbInfo.IntegerValue = newDatabaseVersion;

			dbInfo.Write(connection);
		}

		private static DatabaseInfo GetDatabaseInfo(IDataConnection connection, DatabaseType dataBaseType)
		{
			DatabaseInfo dbInfo = null;

			switch (dataBaseType)
			{
				case DatabaseType.Common:
					dbInfo = DatabaseInfo.Read(connection, COMMON_DATABASE_VERSION_KEY);
					break;
				case DatabaseType.Preferences:
					dbInfo = DatabaseInfo.Read(connection, PREFERENCE_DATABASE_VERSION_KEY);
					break;
				case DatabaseType.AppSpecific:
					dbInfo = DatabaseInfo.Read(connection, APP_SPECIFIC_DATABASE_VERSION_KEY);
					break;
			}

			return dbInfo;
		}
	}
}
