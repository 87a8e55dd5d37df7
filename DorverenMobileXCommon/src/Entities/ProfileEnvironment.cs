/*
 * Records which environments a profile may use, one row per profile and environment link, with a
 * flag for whether that environment has connected at least once. The code and flag properties read
 * and write through the base Entity's GetValue and SetValue under their own names. The static
 * helpers query the ProfileEnvironment table by ProfileCode, optionally narrowed by
 * EnvironmentCode, with the codes bound as the positional parameters ?1 and ?2. A lookup returns a
 * list, a boolean built from a list's count, or a first match with a blank fallback. Insert, Write
 * and Delete turn the connection's returned counts into WriteResult or DeleteResult states.
 */
using Dorveren.MobileX.Common.Lib;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Links a profile to an environment it can use. Nothing shown enforces one row per profile and
    /// environment pair.
    /// </summary>
    public class ProfileEnvironment : Entity
    {
        /// <summary>
        /// SQLite attributes make this the auto-incrementing primary key. Read looks rows up by
        /// this value, and Delete passes it, or 0 when it is null.
        /// </summary>
        [SQLite.PrimaryKeyAttribute, SQLite.AutoIncrementAttribute]
        public override int? Id { get; set; }

        public string ProfileCode
        {
            get => GetValue<string>(nameof(ProfileCode));
            set => SetValue(nameof(ProfileCode), value);
        }

        public string EnvironmentCode
        {
            get => GetValue<string>(nameof(EnvironmentCode));
            set => SetValue(nameof(EnvironmentCode), value);
        }

        public bool ConnectedAtLeastOnce
        {
            get => GetValue<bool>(nameof(ConnectedAtLeastOnce));
            set => SetValue(nameof(ConnectedAtLeastOnce), value);
        }

        /// <summary>
        /// Never returns null. A missing pair gives a blank instance with neither code set, so the
        /// caller has to fill them in before writing.
        /// </summary>
        public static ProfileEnvironment GetProfileEnvironment(IDataConnection dataConnection, string profileCode, string environmentCode)
        {
            // Both codes must match. If duplicate pairs exist, only the first row is used, and
            // because the query has no ORDER BY, which row comes first is not fixed.
            List<ProfileEnvironment> list = dataConnection.Query<ProfileEnvironment>("SELECT PRE.* " +
                                                                                     "FROM ProfileEnvironment AS PRE " +
                                                                                     "WHERE PRE.ProfileCode = ?1 AND " +
                                                                                     "PRE.EnvironmentCode = ?2",
                                                                                      profileCode, environmentCode);
            if (list.Count > 0)
            {
                return list.FirstOrDefault();
            }

            // The fallback's Id is null, which is how a caller can tell it apart from a stored
            // row.
            return new ProfileEnvironment();
        }

        /// <summary>
        /// Loads every matching row only to test whether the count is above zero.
        /// </summary>
        public static bool AnyEnvironmentForProfileExist(IDataConnection dataConnection, string profileCode)
        {
            // Uses the same ProfileCode filter as GetProfileEnvironments, so the result equals
            // that method's Count being above zero.
            List<ProfileEnvironment> list = dataConnection.Query<ProfileEnvironment>("SELECT PRE.* " +
                                                                                     "FROM ProfileEnvironment AS PRE " +
                                                                                     "WHERE PRE.ProfileCode = ?1",
                                                                                      profileCode);
            if (list.Count > 0)
            {
                return true;
            }
            
            return false;
        }

        public static bool ProfileEnvironmentExists(IDataConnection dataConnection, string profileCode, string environmentCode)
        {
            // This is the same query as GetProfileEnvironment, but it returns whether a row came
            // back instead of the row. Calling both methods runs the query twice.
            List<ProfileEnvironment> list = dataConnection.Query<ProfileEnvironment>("SELECT PRE.* " +
                                                                                     "FROM ProfileEnvironment AS PRE " +
                                                                                     "WHERE PRE.ProfileCode = ?1 AND " +
                                                                                     "PRE.EnvironmentCode = ?2",
                                                                                      profileCode, environmentCode);
            if (list.Count > 0)
            {
                return true;
            }

            return false;
        }

        public static List<ProfileEnvironment> GetProfileEnvironments(IDataConnection dataConnection, string profileCode)
        {
            // No ordering is requested, so callers should not rely on the order of the returned
            // environments.
            return dataConnection.Query<ProfileEnvironment>("SELECT PRE.* " +
                                                            "FROM ProfileEnvironment AS PRE " +
                                                            "WHERE PRE.ProfileCode = ?1",
                                                             profileCode);
        }

        /// <summary>
        /// True only when exactly one environment row exists for the profile. Zero rows returns
        /// false.
        /// </summary>
        public static bool IsLastEnvironment(IDataConnection dataConnection, string profileCode)
        {
            // Getting the amount of environments using this profile
            if (GetProfileEnvironments(dataConnection, profileCode).Count != 1)
            {
                // For example, a profile with two linked environments has a Count of 2 and gets
                // false here. After one link is deleted, the Count is 1 and the method returns
                // true.
                return false;
            }

            return true;
        }

        /// <summary>
        /// The value Insert returns is treated as an affected-row count, and anything above zero
        /// counts as Written.
        /// </summary>
        public WriteResult Insert(IDataConnection connection)
        {
            if (connection.Insert(this) > 0)
            {
                return new WriteResult(WriteState.Written);
            }
            else
            {
                return new WriteResult(WriteState.NotWritten);
            }
        }

        /// <summary>
        /// Looks the row up by primary key alone, and no code values are checked.
        /// </summary>
        public static ProfileEnvironment Read(IDataConnection connection, int id)
        {
            return connection.Read<ProfileEnvironment>(id);
        }

        /// <summary>
        /// Only the Id picks the row. The ProfileCode and EnvironmentCode on this instance play no
        /// part in what gets deleted.
        /// </summary>
        public DeleteResult Delete(IDataConnection dataConnection)
        {
            // When Id is null, GetValueOrDefault passes 0.
            if (dataConnection.Delete<ProfileEnvironment>(this.Id.GetValueOrDefault()) > 0)
            {
                return new DeleteResult(DeleteState.Deleted);
            }
            else
            {
                return new DeleteResult(DeleteState.NotDeleted);
            }
        }

        public WriteResult Write(IDataConnection dataConnection)
        {
            // WriteObject runs twice here, and only the result of the second call sets the
            // returned state.
            dataConnection.WriteObject(this);

            if (dataConnection.WriteObject(this) > 0)
            {
                return new WriteResult(WriteState.Written);
            }
            else
            {
                return new WriteResult(WriteState.NotWritten);
            }
        }
    }
}
