/*
 * Keeps the username and encrypted password saved for one profile in one environment, with every
 * property except Id stored through the base Entity's GetValue and SetValue. Passwords go in
 * through SetEncryptedPassword, which hands both Username and the plain password to
 * ProfileEnvironmentCredentialEncryptor. ClearPassword replaces a stored password with the
 * encryption of an empty string and writes it in the same call. GetCredential and
 * GetAllCredentials read rows by ProfileCode, plus EnvironmentCode for a single credential.
 * Insert, Write and Delete turn the connection's returned counts into result states.
 */
using Dorveren.MobileX.Common.Lib;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Dorveren.MobileX.Common.Security;
using System.Collections.Concurrent;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// Saved sign-in details per profile and environment. Password holds an encrypted value.
    /// </summary>
    public class ProfileEnvironmentCredential : Entity
    {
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

        public string Username
        {
            get => GetValue<string>(nameof(Username));
            set => SetValue(nameof(Username), value);
        }

        /// <summary>
        /// Holds ciphertext when it is set through SetEncryptedPassword. Assigning this setter
        /// directly bypasses the encryptor.
        /// </summary>
        public string Password
        {
            get => GetValue<string>(nameof(Password));
            set => SetValue(nameof(Password), value);
        }

        /// <summary>
        /// Set encrypted passwrod
        /// </summary>
        /// <param name="password"></param>
        public void SetEncryptedPassword(string password)
        {
            // Username goes into the encryption, so it must be set first. Changing Username
            // afterwards leaves Password encrypted under the old name.
            SetValue(nameof(Password), ProfileEnvironmentCredentialEncryptor.Encrypt(Username, password));
        }

        /// <summary>
        /// Returns NothingToWrite, and writes nothing, when Password is already null, empty or
        /// whitespace.
        /// </summary>
        public WriteResult ClearPassword(IDataConnection dataConnection)
        {
            // A second ClearPassword call usually takes this branch again, because the stored
            // encryption of the empty string is not blank, so it writes again.
            if (!string.IsNullOrWhiteSpace(Password))
            {
                // The empty string is stored encrypted rather than stored as empty, so after
                // clearing, Password is usually not blank.
                SetEncryptedPassword(string.Empty);
                // The write happens right away, so the caller gets this Write's result rather than
                // having to save separately.
                return Write(dataConnection);
            }
            else
            {
                return new WriteResult(WriteState.NothingToWrite);
            }
        }

        /// <summary>
        /// Never returns null. A missing row gives a blank, unsaved credential with no codes set.
        /// </summary>
        public static ProfileEnvironmentCredential GetCredential(IDataConnection dataConnection, string profileCode, string environmentCode)
        {
            // FirstOrDefault takes the first matching row. The query has no ORDER BY, so if
            // duplicates exist, which one wins is not fixed.
            var credential = dataConnection.Query<ProfileEnvironmentCredential>("SELECT PEC.* " +
                                                                                "FROM ProfileEnvironmentCredential AS PEC " +
                                                                                "WHERE PEC.ProfileCode = ?1 AND " +
                                                                                "PEC.EnvironmentCode = ?2",
                                                                                 profileCode, environmentCode).FirstOrDefault();

            if (credential == null)
            {
                // This new instance has a null Id and no codes. Set ProfileCode, EnvironmentCode
                // and then Username before calling SetEncryptedPassword and Write.
                credential = new ProfileEnvironmentCredential();
            }

            return credential;
        }

        public static List<ProfileEnvironmentCredential> GetAllCredentials(IDataConnection dataConnection, string profileCode)
        {
            // Covers every environment of the profile, and each row keeps its own encrypted
            // Password.
            return dataConnection.Query<ProfileEnvironmentCredential>("SELECT PEC.* " +
                                                                      "FROM ProfileEnvironmentCredential AS PEC " +
                                                                      "WHERE PEC.ProfileCode = ?1",
                                                                       profileCode);
        }

        public static ProfileEnvironmentCredential Read(IDataConnection connection, int id)
        {
            return connection.Read<ProfileEnvironmentCredential>(id);
        }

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

        public WriteResult Write(IDataConnection dataConnection)
        {
            // ClearPassword passes on whatever state this method returns.
            if (dataConnection.WriteObject(this) > 0)
            {
                return new WriteResult(WriteState.Written);
            }
            else
            {
                return new WriteResult(WriteState.NotWritten);
            }
        }

        public DeleteResult Delete(IDataConnection dataConnection)
        {
            // When Id is null, GetValueOrDefault sends 0, as the Delete methods of the other
            // entities also do.
            if (dataConnection.Delete<ProfileEnvironmentCredential>(this.Id.GetValueOrDefault()) > 0)
            {
                return new DeleteResult(DeleteState.Deleted);
            }
            else
            {
                return new DeleteResult(DeleteState.NotDeleted);
            }
        }
    }
}
