/*
 * Stores login profiles, with each property held through the base Entity's GetValue and SetValue
 * under its own property name. Static helpers find profiles by ProfileCode, and the instance
 * methods turn the connection's affected-row counts into WriteResult or DeleteResult values. The
 * stored password comes from ProfileEncryptor.Encrypt with ProfileCode as an input, so ProfileCode
 * must be set before SetEncryptedPassword, and a typed password is checked by passing it through
 * GetEncryptedPassword for the same profile.
 */
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Security;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Dorveren.MobileX.Common.Entities
{
    public class Profile : Entity
    {
        [SQLite.PrimaryKeyAttribute, SQLite.AutoIncrementAttribute]
        public override int? Id { get; set; }

        public string ProfileCode {
            // nameof keeps the storage key equal to the property name when the property is
            // renamed.
            get => GetValue<string>(nameof(ProfileCode));
            set => SetValue(nameof(ProfileCode), value);
        }

        public bool IsPasswordProtected {
            get => GetValue<bool>(nameof(IsPasswordProtected));
            set => SetValue(nameof(IsPasswordProtected), value);
        }

        public string Password {
            get => GetValue<string>(nameof(Password));
            set => SetValue(nameof(Password), value);
        }

        public string CurrentEnvironmentCode {
            get => GetValue<string>(nameof(CurrentEnvironmentCode));
            set => SetValue(nameof(CurrentEnvironmentCode), value);
        }

        public bool IsLastUsed {
            get => GetValue<bool>(nameof(IsLastUsed));
            set => SetValue(nameof(IsLastUsed), value);
        }

        public int ConsecutiveFailedPassword
        {
            get => GetValue<int>(nameof(ConsecutiveFailedPassword));
            set => SetValue(nameof(ConsecutiveFailedPassword), value);
        }

        public static Profile GetProfile(IDataConnection dataConnection, string profileCode)
        {
            // Without ORDER BY, if several rows share a code, which one comes first is not
            // defined.
            List<Profile> list = dataConnection.Query<Profile>("SELECT PFL.* " +
                                                               "FROM Profile AS PFL " +
                                                               "WHERE PFL.ProfileCode = ?1", profileCode);

            if (list.Count > 0)
            {
                return list.FirstOrDefault();
            }

            // When no row matches, a new unsaved Profile with a null Id is returned instead of
            // null, so callers must check Id or ProfileCode to tell a missing profile apart.
            return new Profile();
        }

        public static List<Profile> GetProfiles(IDataConnection dataConnection)
        {
            return dataConnection.Query<Profile>("SELECT PFL.* " +
                                                 "FROM Profile AS PFL");
        }

        public static string GetCurrentEnvironmentCode(IDataConnection dataConnection, string profileCode)
        {
            // Stays empty when no row matches; a found profile returns its stored value as it is.
            string result = "";

            Profile profile = null;
            List<Profile> list = dataConnection.Query<Profile>("SELECT PFL.* " +
                                                               "FROM Profile AS PFL " +
                                                               "WHERE PFL.ProfileCode = ?1", profileCode);

            if (list.Count > 0)
            {
                profile = list.FirstOrDefault();
            }

            if (profile != null)
            {
                result = profile.CurrentEnvironmentCode;
            }

            return result;
        }


        /// <summary>
        /// Set encrypted passwrod
        /// </summary>
        /// <param name="password"></param>
        public void SetEncryptedPassword(string password)
        {
            // Stores the encrypted value through SetValue directly; because ProfileCode is an
            // input, changing ProfileCode later gives a different result for the same password.
            SetValue(nameof(Password), ProfileEncryptor.Encrypt(ProfileCode, password));
        }

        /// <summary>
        /// Get encrypted passwrod 
        /// </summary>
        /// <param name="unEncryptedpassword"></param>
        /// <returns></returns>
        public string GetEncryptedPassword(string unEncryptedpassword)
        {
            // Returns the encrypted form without storing it, so it can be compared with Password.
            return ProfileEncryptor.Encrypt(ProfileCode, unEncryptedpassword);
        }


        public WriteResult Insert(IDataConnection connection)
        {
            // The insert count decides the result: 1 gives Written, 0 gives NotWritten.
            if (connection.Insert(this) > 0)
            {
                return new WriteResult(WriteState.Written);
            }
            else
            {
                return new WriteResult(WriteState.NotWritten);
            }
        }


        public static Profile Read(IDataConnection connection, int id)
        {
            return connection.Read<Profile>(id);
        }


        public DeleteResult Delete(IDataConnection dataConnection)
        {
            // A null Id becomes 0 here, so an unsaved profile deletes by key 0.
            if (dataConnection.Delete<Profile>(this.Id.GetValueOrDefault()) > 0)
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
            dataConnection.WriteObject(this);

            // The result reflects the affected-row count returned by this call.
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
