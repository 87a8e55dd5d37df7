/*
 * Wraps a stored profile environment credential with a password entered by the user, which is held
 * only in the model's value store. Get loads the credential for a profile and environment pair, or
 * returns a new empty model. Save writes through the stored credential object, encrypting the
 * password before it is stored.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.Models
{
    public class ProfileEnvironmentCredentialModel : ProfileEnvironmentCredential
    {
        public String EnteredPassword
        {
            get
            {
                return GetValue<String>(nameof(EnteredPassword));
            }
            set
            {
                SetValue(nameof(EnteredPassword), value);
            }
        }

        public static ProfileEnvironmentCredentialModel Get(IDataConnection dataConnection, String profileCode, String environmentCode)
        {
            String query = "SELECT PEC.*" +
                " FROM ProfileEnvironmentCredential AS PEC " +
                " WHERE PEC.ProfileCode = ?1 AND PEC.EnvironmentCode = ?2";

            var credentials = dataConnection.Query<ProfileEnvironmentCredentialModel>(query, profileCode, environmentCode);

            // Returns a fresh empty model rather than null when no credential exists for the pair.
            if (credentials.Count > 0)
            {
                return credentials.FirstOrDefault();
            }
            else
            {
                return new ProfileEnvironmentCredentialModel();
            }
        }

        public void Save(IDataConnection dataConnection)
        {
            ProfileEnvironmentCredential existingCredentialObject = ProfileEnvironmentCredential.GetCredential(dataConnection, this.ProfileCode, this.EnvironmentCode);

            // Writes only when the username changed or a password was entered. For example, an
            // unchanged username with a blank entered password writes nothing.
            if((existingCredentialObject.Username != this.Username) || (!String.IsNullOrWhiteSpace(this.EnteredPassword)))
            {
                //Save
                existingCredentialObject.ProfileCode = this.ProfileCode;
                existingCredentialObject.EnvironmentCode = this.EnvironmentCode;
                existingCredentialObject.Username = this.Username;

                if (!String.IsNullOrWhiteSpace(this.EnteredPassword))
                {
                    existingCredentialObject.SetEncryptedPassword(this.EnteredPassword);
                }
                else
                {
                    // Reached when only the username changed, so the stored password is replaced
                    // by an encrypted empty string.
                    existingCredentialObject.SetEncryptedPassword(String.Empty);
                }
                existingCredentialObject.Write(dataConnection);
            }
        }
    }
}
