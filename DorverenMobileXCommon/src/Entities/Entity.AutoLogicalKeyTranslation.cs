/*
 * Hands out local keys of three kinds (integers, GUID strings and prefixed code strings) and keeps
 * each one issued in a static list shared by the whole process. When a key is marked as used, it
 * is stored as a row in the AutoLogicalKeyTranslation table, and later calls attach a remote key
 * and remote object key to that row. InitializeKeyCollection must run before a key is issued, and
 * each Get method calls it on first use. It seeds the list with the highest stored integer key, or
 * with 900000 when there is none. Code keys continue instead from the last used code key kept in
 * the profile settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Serilog;
using SQLite;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// One row per issued local key, with the object and entity it was used for and the remote key
    /// it maps to once that is known.
    /// </summary>
    public class AutoLogicalKeyTranslation : UpdatableEntity
    {
        /// <summary>
        /// Integer keys start after this value when the table holds no integer key, so the first
        /// key issued on an empty table is 900001.
        /// </summary>
        public const int LOCAL_KEY_OFFSET = 900000;
        /// <summary>
        /// Every code key starts with these four characters. The remaining LOCAL_CODE_KEY_LENGHT -
        /// 4 = 6 characters hold the zero-padded counter.
        /// </summary>
        public const string LOCAL_CODE_KEY_PREFIX = "9999";
        /// <summary>
        /// Total length of a code key. PadLeft never truncates, so a counter above 999999 gives a
        /// key longer than this.
        /// </summary>
        public const int LOCAL_CODE_KEY_LENGHT = 10;

        /// <summary>
        /// A new instance defaults to an integer key in the Created state. Use compares against
        /// this state before it writes the row.
        /// </summary>
        public AutoLogicalKeyTranslation()
        {
            State = LocalRemoteKeyState.Created;
            KeyType = LocalRemoteKeyType.Integer;
        }

        /// <summary>
        /// Process-wide list of keys issued so far, plus the seed row. It stays null until
        /// InitializeKeyCollection runs, and it is shared by every connection.
        /// </summary>
        private static List<AutoLogicalKeyTranslation> _keys;

        /// <summary>
        /// Plain property with no key attribute; the table's primary key is LocalKey.
        /// </summary>
        public override int? Id { get; set; }

        [PrimaryKey]
        public string LocalKey
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string RemoteKey
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        [MaxLength(40)]
        public string ObjectType
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string ObjectPk
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string RemoteObjectPk
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        [MaxLength(40)]
        public string EntityType
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public string EntityPk
        {
            get => GetValue<string>();
            set => SetValue(value);
        }


        /// <summary>
        /// Stores its value under the name "KeyType", the same slot the KeyType enum uses, so the
        /// database column is the text form of the enum.
        /// </summary>
        [Column("KeyType"), MaxLength(10)]
        public string KeyTypeString
        {
            get => GetValue<string>(nameof(KeyType));
            set => SetValue<string>(nameof(KeyType), value);
        }
        /// <summary>
        /// Not mapped to a column. It reads and writes the same stored value as KeyTypeString.
        /// </summary>
        [Ignore]
        public LocalRemoteKeyType KeyType
        {
            get => GetEnum<LocalRemoteKeyType>(nameof(KeyType));
            set => SetEnum(nameof(KeyType), value);
        }


        /// <summary>
        /// Shares the "State" value slot with the State enum, so the column holds the enum's text
        /// form.
        /// </summary>
        [Column("State"), MaxLength(15)]
        public string StateString
        {
            get => GetValue<string>(nameof(State));
            set => SetValue<string>(nameof(State), value);
        }
        /// <summary>
        /// Not mapped to a column. Use relies on the enum order, where any state below Used means
        /// the key has not been used yet.
        /// </summary>
        [Ignore]
        public LocalRemoteKeyState State
        {
            get => GetEnum <LocalRemoteKeyState>(nameof(State));
            set => SetEnum(nameof(State), value);
        }
        


        /// <summary>
        /// Set to the current UTC time by Use when the row is first written as used.
        /// </summary>
        public DateTime? RecordDate
        {
            get => GetValue<DateTime?>();
            set => SetValue(value);
        }
        
        #region --Methods--

        /// <summary>
        /// Returns the next integer after the last integer entry in the list. Example: with a seed
        /// of 900000 and no keys issued yet, the call returns 900001, and the next call returns
        /// 900002.
        /// </summary>
        public static int GetNewLocalIntegerKey(IDataConnection connection)
        {
            if (_keys == null)
            {
                InitializeKeyCollection(connection);
            }

            // The new entry's LocalKey becomes the last integer key, which the next call reads.
            AutoLogicalKeyTranslation keyInfo = New<AutoLogicalKeyTranslation>();
            // LastOrDefault picks the most recently added integer entry, so the count goes on from
            // keys issued in this process even before any of them is written.
            var lastKeyKsy = int.Parse(_keys.LastOrDefault(x => x.KeyType == LocalRemoteKeyType.Integer).LocalKey) + 1;

            keyInfo.LocalKey = lastKeyKsy.ToString();
            
            // The key is only kept in memory here; the row is written when Use is called with this
            // key.
            _keys.Add(keyInfo);

            return lastKeyKsy;
        }

        /// <summary>
        /// GUID keys need no counter. They are added to the list only so the static Use can find
        /// them.
        /// </summary>
        public static string GetNewLocalGuidKey(IDataConnection connection)
        {
            if (_keys == null)
            {
                InitializeKeyCollection(connection);
            }

            var keyInfo = New<AutoLogicalKeyTranslation>();
            var key = Guid.NewGuid().ToString();
            keyInfo.KeyType = LocalRemoteKeyType.Guid;
            
            keyInfo.LocalKey = key;

            _keys.Add(keyInfo);

            return key;
        }

        /// <summary>
        /// The counter continues from the last code key that was used, which is kept in the profile
        /// settings rather than in this table, or from the last one issued in this process when that
        /// is further on, so two calls before any Use give different keys.
        /// </summary>
        public static string GetNewLocalCodeKey(IDataConnection connection)
        {
            if (_keys == null)
            {
                InitializeKeyCollection(connection);
            }

            var keyInfo = New<AutoLogicalKeyTranslation>();
            // Takes the greatest code key from the list and from the profile setting. All code
            // keys have the same length, so string ordering matches numeric ordering. Max ignores
            // null values, and it returns null when neither source has a key.
            var lastUsedLocalKey = _keys.Where(x => x.KeyType == LocalRemoteKeyType.Code).Select(x => x.LocalKey)
                .Concat(new[] { Lib.CommonAppCore.CommonProfileEnvironmentSettings.AutoLogicalKeyTranslationLastUsedKeyTypeCode }).Max();
            var lastLocalKeyNumericPart = 0;

            // When no code key exists anywhere, the counter stays 0.
            if (!string.IsNullOrEmpty(lastUsedLocalKey))
            {
                // If the key does not parse after the prefix, the counter falls back to 0
                // and the next key is "9999000001".
                int.TryParse(lastUsedLocalKey.Substring(LOCAL_CODE_KEY_PREFIX.Length), out lastLocalKeyNumericPart);
            }

            var nextLocalKeyNumericPart = lastLocalKeyNumericPart + 1;

            // Example: last key "9999000041" gives part 41, then 42, and the new key is "9999" +
            // "000042" = "9999000042".
            var key = LOCAL_CODE_KEY_PREFIX + nextLocalKeyNumericPart.ToString().PadLeft(LOCAL_CODE_KEY_LENGHT - LOCAL_CODE_KEY_PREFIX.Length, '0');

            keyInfo.KeyType = LocalRemoteKeyType.Code;
            keyInfo.LocalKey = key;

            _keys.Add(keyInfo);

            return key;
        }

        /// <summary>
        /// Runs once per process. Later calls do nothing while the list is set, so rows written by
        /// other code after that are not seen.
        /// </summary>
        public static void InitializeKeyCollection(IDataConnection connection)
        {
            if (_keys == null)
            {
                _keys = new List<AutoLogicalKeyTranslation>();

                // Loads only the single highest integer key. GUID and code keys are not loaded;
                // code keys continue from the profile setting instead. Ordering is on the text of
                // LocalKey.
                string lastUsedIntegerKeySQL = "SELECT AKT.* FROM AutoLogicalKeyTranslation AS AKT WHERE KeyType = ? ORDER BY AKT.LocalKey DESC LIMIT 1";

                AutoLogicalKeyTranslation keyInfo = connection.Query<AutoLogicalKeyTranslation>(lastUsedIntegerKeySQL, Utils.EnumToLnString<LocalRemoteKeyType>(LocalRemoteKeyType.Integer)).FirstOrDefault();
                
                if (keyInfo == null)
                {
                    // The seed entry lives only in the list and is never written. Its State is
                    // Used and its LocalKey is the offset.
                    keyInfo = new AutoLogicalKeyTranslation() { KeyType = LocalRemoteKeyType.Integer, LocalKey = LOCAL_KEY_OFFSET.ToString(), State = LocalRemoteKeyState.Used };
                }

                _keys.Add(keyInfo);
            }
        }

        /// <summary>
        /// Works only on keys issued through this class during this process; an unknown key is
        /// ignored, also before any key was issued. Null arguments leave the existing values.
        /// </summary>
        public static void Use(IDataConnection connection, string localKey, string objectType = null, string objectPk = null, string entityType = null, string entityPk = null)
        {
            // Matches LocalKey exactly within the in-memory list only. Rows that are stored but
            // were not issued in this process are never found here.
            var akt = _keys?.FirstOrDefault(x => x.LocalKey == localKey);

            if (akt != null)
            {
                if (objectType != null)
                { 
                    akt.ObjectType = objectType; 
                }
                if (objectPk != null)
                {
                    akt.ObjectPk = objectPk; 
                }
                if (entityType != null)
                {
                    akt.EntityType = entityType;
                }
                if (entityPk != null)
                {
                    akt.EntityPk = entityPk;
                }

                akt.Use(connection);
            }
        }

        /// <summary>
        /// Marks this key as used and writes it, unless a stored row already shows Used or a later
        /// state. Either way, a code key is then recorded as the last used code key.
        /// </summary>
        public void Use(IDataConnection connection)
        {
            // Only State is selected, because it is the only value compared below.
            string checkUsedKeysSql = "SELECT State FROM AutoLogicalKeyTranslation AS AKT WHERE LocalKey = ?";

            AutoLogicalKeyTranslation existentKey = connection.Query<AutoLogicalKeyTranslation>(checkUsedKeysSql, LocalKey).FirstOrDefault();

            // A missing row or a stored state below Used lets the write go ahead. A key already
            // stored as Used keeps its first RecordDate.
            if (existentKey == null || existentKey.State < LocalRemoteKeyState.Used)
            {
                State = LocalRemoteKeyState.Used;
                RecordDate = DateTimeUtils.GetUtcNow();

                // Written as it stands: the values of a key made new never count as changed (a
                // code key's type and state would be left unwritten).
                connection.WriteObject(this);
            }

            // Runs even when the row was already used, so the profile setting always ends up
            // holding the most recent code key passed to Use.
            if (KeyType == LocalRemoteKeyType.Code)
            {
                Lib.CommonAppCore.CommonProfileEnvironmentSettings.AutoLogicalKeyTranslationLastUsedKeyTypeCode = LocalKey;
            }
        }

        /// <summary>
        /// LocalKey is stored as text, so the integer is turned into a string before matching.
        /// Returns null when there is no row.
        /// </summary>
        public static AutoLogicalKeyTranslation GetUsedIntegerKey(IDataConnection connection, int localKey)
        {
            string sqlCommand = "SELECT * FROM AutoLogicalKeyTranslation AS AKT WHERE LocalKey = ?";

            return connection.Query<AutoLogicalKeyTranslation>(sqlCommand, localKey.ToString()).FirstOrDefault();
        }

        /// <summary>
        /// Returns null when the connection is null or no row matches.
        /// </summary>
        public static AutoLogicalKeyTranslation GetUsedKey(IDataConnection connection, string localKey)
        {
            AutoLogicalKeyTranslation akt = null;

            if (connection != null)
            {
                string sqlCommand = "SELECT * FROM AutoLogicalKeyTranslation AS AKT WHERE LocalKey = ?";

                akt = connection.Query<AutoLogicalKeyTranslation>(sqlCommand, localKey).FirstOrDefault();
            }
            return akt;
        }

        /// <summary>
        /// Update s a key from the AutoLogicalKeyTranslation table
        /// </summary>
        /// <param name="localKey"></param>
        /// <param name="remoteKey"></param>
        public static void UpdateRemoteKey(IDataConnection connection, int localKey, int remoteKey)
        {
            // When no row has this local key, nothing is written.
            string sqlCommand = "SELECT * FROM AutoLogicalKeyTranslation AS AKT WHERE LocalKey = ?";

            AutoLogicalKeyTranslation akt = connection.Query<AutoLogicalKeyTranslation>(sqlCommand, localKey.ToString()).FirstOrDefault();

            if (akt != null)
            {
                akt.RemoteKey = remoteKey.ToString();
                akt.Save(connection);
            }
        }

        /// <summary>
        /// Updates the remote key of the entity
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="entityKey"></param>
        /// <param name="remoteKey"></param>
        /// <param name="remoteObjectPk"></param>
        public static AutoLogicalKeyTranslation UpdateEntityRemoteKey(IDataConnection connection, string entity, string entityKey, string remoteKey, string remoteObjectPk)
        {
            // The row must match both the entity type and the local key. Returns the updated row,
            // or null when none matched.
            string sqlCommand = "SELECT * FROM AutoLogicalKeyTranslation AS AKT WHERE EntityType = ?1 AND LocalKey = ?2";
            AutoLogicalKeyTranslation akt = connection.Query<AutoLogicalKeyTranslation>(sqlCommand, entity, entityKey).FirstOrDefault();

            if (akt != null)
            {
                akt.RemoteKey = remoteKey;
                akt.RemoteObjectPk = remoteObjectPk;
                akt.Save(connection);
            }
            return akt;
        }

        /// <summary>
        /// The result shows only whether any row was removed. Its other fields keep their defaults.
        /// </summary>
        public static DeleteResult DeleteByEntity(IDataConnection connection, string entityType, string entityPk)
        {
            var deleteResult = new DeleteResult();
            string sqlCommand = "DELETE FROM AutoLogicalKeyTranslation WHERE EntityType = @entityType AND EntityPk = @entityPk";

            var dataCommand = new DataCommand(connection, sqlCommand);
            dataCommand.Bind("@entityType", entityType);
            dataCommand.Bind("@entityPk", entityPk);

            int deleteCount = dataCommand.ExecuteNonQuery();

            deleteResult.DeleteState = (deleteCount > 0) ? DeleteState.Deleted : DeleteState.NotDeleted;

            return deleteResult;
        }

        /// <summary>
        /// Removes every row for this object. The number of rows removed is not reported.
        /// </summary>
        public static void DeleteByObjectType(IDataConnection dataConnection, string objectType, string objectPk)
        {
            string sqlCommand = $"DELETE FROM {nameof(AutoLogicalKeyTranslation)} WHERE ObjectType = @objectType AND ObjectPk = @objectPk ";

            DataCommand dataCommand = new DataCommand(dataConnection, sqlCommand);
            dataCommand.Bind("@objectType", objectType);
            dataCommand.Bind("@objectPk", objectPk);
            dataCommand.ExecuteNonQuery();
        }


        [Obsolete]
        public static DeleteResult DeleteOtherObjectsByObjectEntity(IDataConnection connection, string localKey, string objectType, string localObjectPk, string localEntityPk)
        {
            var deleteResult = new DeleteResult();

            // Keeps a row with this local key only when ObjectType, ObjectPk and EntityPk all
            // equal the given values. In SQL, a NULL in a compared column makes its <> test not
            // true, so a row whose other tested columns are equal stays.
            string sqlCommand = 
                $"DELETE FROM {nameof(AutoLogicalKeyTranslation)} WHERE LocalKey = @localKey AND (ObjectType <> @objectType OR ObjectPk <> @objectPk OR EntityPk <> @entityPk)";

            DataCommand dataCommand = new DataCommand(connection, sqlCommand);
            dataCommand.Bind("@localKey", localKey);
            dataCommand.Bind("@objectType", objectType);
            dataCommand.Bind("@objectPk", localObjectPk);
            dataCommand.Bind("@entityPk", localEntityPk);

            int deleteCount = dataCommand.ExecuteNonQuery();

            deleteResult.DeleteState = (deleteCount > 0) ? DeleteState.Deleted : DeleteState.NotDeleted;

            return deleteResult;
        }

        /// <summary>
        /// Writes the whole row through connection.Write, which UpdateRemoteKey and
        /// UpdateEntityRemoteKey use after changing the remote values.
        /// </summary>
        public void Save(IDataConnection connection)
        {
            connection.Write(this);
        }

        /// <summary>
        /// Returns true only when LocalKey parses to entityKey and RemoteKey also parses as an
        /// integer. Example: LocalKey "900003", RemoteKey "1542" and entityKey 900003 give true and
        /// 1542. If either key does not parse, the result is false and remoteKey is 0.
        /// </summary>
        public bool TryGetIntegerRemoteKey(int entityKey, out int remoteKey)
        {
            bool itFound = false;
            remoteKey = 0;
            if(int.TryParse(this.LocalKey, out int localKeyInt) && entityKey == localKeyInt && int.TryParse(this.RemoteKey, out int remoteKeyInt))
            {
                remoteKey = remoteKeyInt;
                itFound = true;
            }
            return itFound;
        }

        public bool TryGetStringRemoteKey(string entityKey, out string remoteKey)
        {
            bool itFound = false;
            remoteKey = "";
            // Exact string match. A match returns true even when RemoteKey is still null, so a
            // found key can come back as null; a miss gives "".
            if (entityKey == this.LocalKey)
            {
                remoteKey = this.RemoteKey;
                itFound = true;
            }
            return itFound;
        }
        #endregion
    }
}
