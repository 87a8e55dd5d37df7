/*
 * Wraps the Profile entity with the password fields entered in the UI and with a flag read from
 * ProfileEnvironment. It also offers static helpers to load, insert, validate, update and delete
 * profiles. Queries join Profile (PRF) to its current ProfileEnvironment (PFE), so the model
 * carries ConnectedAtLeastOnceToCurrentEnvironment. Writes go to a fresh Entities.Profile rather
 * than to the model itself. Marking a profile as last used also clears that flag on every other
 * stored profile, and a full delete removes environments, then credentials, then the profile and
 * its directory.
 */
using Dorveren.MobileX.Common.Security;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.Lib;
using Entity = Dorveren.MobileX.Common.Entity;

namespace Dorveren.MobileX.Common.Models
{
    public class ProfileModel : Entities.Profile
    {
        /// <summary>
        /// A LEFT JOIN keeps a profile in the result even when it has no ProfileEnvironment row for
        /// its current environment. The join expects Profile to be aliased PRF.
        /// </summary>
        private const string LEFT_JOIN_PROFILE_ENVIRONMENT = " LEFT JOIN ProfileEnvironment AS PFE ON PFE.ProfileCode = PRF.ProfileCode " +
                                                                                        "AND PFE.EnvironmentCode = PRF.CurrentEnvironmentCode";

        /// <summary>
        /// The leading comma lets this be appended straight after PRF.*. The alias equals the
        /// property name below, so the query result fills ConnectedAtLeastOnceToCurrentEnvironment.
        /// </summary>
        private const string SELECT_CONNECTED_AT_LEAST_ONCE = " , PFE.ConnectedAtLeastOnce AS ConnectedAtLeastOnceToCurrentEnvironment";

        /// <summary>
        /// Holds the password as typed. It is only turned into the stored Password form by
        /// SetEncryptedPassword or ProfileEncryptor.
        /// </summary>
        public string EnteredPassword
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ReenteredPassword
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string EnteredOldPassword
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }
        
        /// <summary>
        /// This value is filled only through the query alias above. Save writes it back to
        /// ProfileEnvironment.
        /// </summary>
        public bool ConnectedAtLeastOnceToCurrentEnvironment
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        
        /// <summary>
        /// The code is bound to the ?1 parameter. When no row matches, an empty ProfileModel is
        /// returned instead of null.
        /// </summary>
        public static ProfileModel GetProfile(IDataConnection dataConnection, string profileCode)
        {
            var profileModels = dataConnection.Query<ProfileModel>($"SELECT PRF.* {SELECT_CONNECTED_AT_LEAST_ONCE} FROM Profile AS PRF" +
                                                                    LEFT_JOIN_PROFILE_ENVIRONMENT +
                                                                    " WHERE PRF.ProfileCode = ?1", profileCode);
            if (profileModels.Count > 0)
            {
                return profileModels.FirstOrDefault();
            }

            return new ProfileModel();
        }

        /// <summary>
        /// The flag is compared as the string '1'. There is no ORDER BY, so if several rows carry
        /// the flag, whichever row the query yields first is returned; when none do, an empty model
        /// comes back.
        /// </summary>
        public static ProfileModel GetLastUsedProfile(IDataConnection dataConnection)
        {
            var profileModels = dataConnection.Query<ProfileModel>($"SELECT PRF.* {SELECT_CONNECTED_AT_LEAST_ONCE} FROM Profile AS PRF" +
                                                                   LEFT_JOIN_PROFILE_ENVIRONMENT +
                                                                   " WHERE PRF.IsLastUsed = '1'");
            if (profileModels.Count > 0)
            {
                return profileModels.FirstOrDefault();
            }

            return new ProfileModel();
        }

        /// <summary>
        /// The count is taken over the full joined query, not a separate count query.
        /// </summary>
        public static bool AnyProfileExists(IDataConnection dataConnection)
        {
            return GetProfiles(dataConnection).Count > 0;
        }

        public static List<ProfileModel> GetProfiles(IDataConnection dataConnection)
        {
            return dataConnection.Query<ProfileModel>($"SELECT PRF.* {SELECT_CONNECTED_AT_LEAST_ONCE} FROM Profile AS PRF" +
                                                     LEFT_JOIN_PROFILE_ENVIRONMENT +
                                                     " ORDER BY PRF.ProfileCode");
        }

        /// <summary>
        /// Reloads the entity by Id, using -1 when Id is null, and marks that entity last used.
        /// Only the stored entity is written, so fields edited on this model are not copied to it.
        /// The connected flag is then written for the stored profile's code and its current
        /// environment.
        /// </summary>
        public void Save(IDataConnection dataConnection)
        {
            var profile = Read(dataConnection, Id ?? -1);
            UpdateLastUsed(dataConnection, profile);
            profile.Write(dataConnection);

            ProfileEnvironmentModel.WriteConnectedAtLeastOnce(dataConnection, profile.ProfileCode,
                                                              profile.CurrentEnvironmentCode,
                                                              ConnectedAtLeastOnceToCurrentEnvironment);
        }

        /// <summary>
        /// A null code is ignored. The profile is written only when its own flag changed, because
        /// the helper already writes the other profiles it clears.
        /// </summary>
        public static void UpdateLastUsed(IDataConnection dataConnection, string profileCode)
        {
            if (profileCode != null)
            {
                var profile = Entities.Profile.GetProfile(dataConnection, profileCode);
                if (UpdateLastUsed(dataConnection, profile))
                {
                    profile.Write(dataConnection);
                }
            }
        }

        /// <summary>
        /// Only CurrentEnvironmentCode is copied onto the freshly loaded entity before it is
        /// written. A null model is ignored.
        /// </summary>
        public static void UpdateCurrentEnvironmentCode(IDataConnection dataConnection, ProfileModel profileModel)
        {
            if (profileModel != null)
            {
                var profile = Entities.Profile.GetProfile(dataConnection, profileModel.ProfileCode);
                profile.CurrentEnvironmentCode = profileModel.CurrentEnvironmentCode;
                profile.Write(dataConnection);
            }
        }

        /// <summary>
        /// Sets the flag on currentProfile in memory only and reports whether it changed. Every
        /// other profile with the flag is cleared and written at once. Example: A is last used and
        /// B is passed. B becomes true (returns true), and A is set false and written. If B was
        /// already true, the method returns false.
        /// </summary>
        private static bool UpdateLastUsed(IDataConnection dataConnection, Entities.Profile currentProfile)
        {
            bool isChanged = false;
            if (!currentProfile.IsLastUsed)
            {
                currentProfile.IsLastUsed = true;
                isChanged = true;
            }

            var otherProfilesWithIsLastUsedTrue = Entities.Profile.GetProfiles(dataConnection)
                                                      .Where(x => x.ProfileCode != currentProfile.ProfileCode
                                                                  && x.IsLastUsed);

            foreach (Entities.Profile otherProfileWithIsLastUsedTrue in otherProfilesWithIsLastUsedTrue)
            {
                otherProfileWithIsLastUsedTrue.IsLastUsed = false;
                otherProfileWithIsLastUsedTrue.Write(dataConnection);
            }

            return isChanged;
        }

        /// <summary>
        /// An unprotected profile always passes, and a protected profile with a blank entry always
        /// fails. Otherwise the entry is encrypted with the profile code and compared with the
        /// Password loaded fresh from the database, not the one held on the model.
        /// </summary>
        public static bool IsProfilePasswordCorrect(IDataConnection dataConnection, ProfileModel profileModel)
        {
            bool isCorrect = false;

            if (!profileModel.IsPasswordProtected)
            {
                isCorrect = true;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(profileModel.EnteredPassword))
                {
                    var encryptedEnteredPassword =
                        ProfileEncryptor.Encrypt(profileModel.ProfileCode, profileModel.EnteredPassword);
                    var profileFromDb = GetProfile(dataConnection, profileModel.ProfileCode);
                    if (profileFromDb?.Password == encryptedEnteredPassword)
                    {
                        isCorrect = true;
                    }
                }
            }

            return isCorrect;
        }

        /// <summary>
        /// Setting EntityState to New makes Validate check for a duplicate code. When validation
        /// passes, a new entity gets the code, the protection flag and the encrypted password. It
        /// is marked last used, which clears the flag on every stored profile, before the insert.
        /// The model's original values are refreshed only on success.
        /// </summary>
        public static WriteResult Insert(IDataConnection connection, ProfileModel profileModel)
        {
            profileModel.EntityState = Common.EntityState.New;
            CorrectPasswordsIfNeeded(profileModel);

            WriteResult writeResult = Validate(connection, profileModel);
            if (writeResult.WriteState != WriteState.NotValid)
            {
                var profile = Entity.New<Entities.Profile>();
                profile.ProfileCode = profileModel.ProfileCode;
                profile.IsPasswordProtected = profileModel.IsPasswordProtected;
                profile.SetEncryptedPassword(profileModel.EnteredPassword);
                UpdateLastUsed(connection, profile);
                writeResult = profile.Insert(connection);
                if (writeResult.IsSuccessful)
                {
                    profileModel.UpdateOriginalValues();
                }
            }

            return writeResult;
        }

        /// <summary>
        /// For an unprotected profile both entries are nulled. This way the match check in Validate
        /// passes, and SetEncryptedPassword receives null.
        /// </summary>
        private static void CorrectPasswordsIfNeeded(ProfileModel profileModel)
        {
            if (!profileModel.IsPasswordProtected)
            {
                profileModel.EnteredPassword = null;
                profileModel.ReenteredPassword = null;
            }
        }

        /// <summary>
        /// EntityState is not set here, so the duplicate-code check runs only if the model is
        /// already New. A null Id reads record 0. A missing record yields NoUpdatableRecordFound
        /// and nothing is written.
        /// </summary>
        public static WriteResult UpdatePassword(IDataConnection dataConnection, ProfileModel profileModel)
        {
            CorrectPasswordsIfNeeded(profileModel);

            WriteResult writeResult = Validate(dataConnection, profileModel);
            if (writeResult.WriteState != WriteState.NotValid)
            {
                var profile = dataConnection.Read<Entities.Profile>(profileModel.Id.GetValueOrDefault());

                if (profile == null)
                {
                    writeResult.WriteState = WriteState.NoUpdatableRecordFound;
                }
                else
                {
                    profile.IsPasswordProtected = profileModel.IsPasswordProtected;
                    profile.SetEncryptedPassword(profileModel.EnteredPassword);

                    writeResult = profile.Write(dataConnection);
                    if (writeResult.IsSuccessful)
                    {
                        profileModel.UpdateOriginalValues();
                    }
                }
            }

            return writeResult;
        }

        /// <summary>
        /// No validation is done; only ConsecutiveFailedPassword is copied onto the stored entity.
        /// </summary>
        public static WriteResult UpdateConsecutiveFailedPassword(IDataConnection dataConnection, ProfileModel profileModel)
        {
            WriteResult writeResult = new WriteResult();
            var profile = dataConnection.Read<Entities.Profile>(profileModel.Id.GetValueOrDefault());

            if (profile == null)
            {
                writeResult.WriteState = WriteState.NoUpdatableRecordFound;
            }
            else
            {
                profile.ConsecutiveFailedPassword = profileModel.ConsecutiveFailedPassword;
                writeResult = profile.Write(dataConnection);
                if (writeResult.IsSuccessful)
                {
                    profileModel.UpdateOriginalValues();
                }
            }

            return writeResult;
        }

        /// <summary>
        /// Deletes the profile row and then clears the password on each of its credentials. This
        /// happens even if the profile delete failed. Any clear that ends in a state other than
        /// Written or NothingToWrite turns the returned state into NotDeleted, even when the
        /// profile row itself was deleted.
        /// </summary>
        public static DeleteResult Delete(IDataConnection dataConnection, string profileCode)
        {
            var profile = Entities.Profile.GetProfile(dataConnection, profileCode);
            DeleteResult result = profile.Delete(dataConnection);
            var credentials = Entities.ProfileEnvironmentCredential.GetAllCredentials(dataConnection, profileCode);

            DeleteResult aggregatedResult = result;
            foreach (var credential in credentials)
            {
                WriteResult writeResult = credential.ClearPassword(dataConnection);
                if (writeResult.WriteState != WriteState.Written && writeResult.WriteState != WriteState.NothingToWrite)
                {
                    aggregatedResult.DeleteState = DeleteState.NotDeleted;
                }
            }
            
            return aggregatedResult;
        }

        /// <summary>
        /// Each stage runs only if the previous one succeeded, and each loop stops at its first
        /// failure. The result starts as Deleted, so a profile with no environments or credentials
        /// still goes on to Delete. The profile directory is removed last, only after everything
        /// else succeeded and only if it exists.
        /// </summary>
        public static DeleteResult DeleteProfileEvironmentsData(IDataConnection dataConnection, string profileCode)
        {
            DeleteResult result = new DeleteResult(DeleteState.Deleted);
            var profileEnvironments = Entities.ProfileEnvironment.GetProfileEnvironments(dataConnection, profileCode);

            foreach (Entities.ProfileEnvironment profileEnvironment in profileEnvironments)
            {
                result = profileEnvironment.Delete(dataConnection);
                if (!result.IsSuccessful)
                {
                    break;
                }
            }

            if (result.IsSuccessful)
            {
                var profileEnvironmentCredentials =
                    Entities.ProfileEnvironmentCredential.GetAllCredentials(dataConnection, profileCode);

                foreach (var environmentCredentials in profileEnvironmentCredentials)
                {
                    result = environmentCredentials.Delete(dataConnection);
                    if (!result.IsSuccessful)
                    {
                        break;
                    }
                }
            }

            if (result.IsSuccessful)
            {
                result = Delete(dataConnection, profileCode);
            }

            if (result.IsSuccessful && FileSystem.Current.DirectoryExists(CommonAppCore.GetProfilePath(profileCode)))
            {
                CommonAppCore.DeleteProfileDirectory(profileCode);
            }

            return result;
        }

        /// <summary>
        /// Every check adds its error and carries on, so all problems are reported together.
        /// WriteState becomes NotValid if any error is present; otherwise the default state of a
        /// new WriteResult is returned unchanged.
        /// </summary>
        private static WriteResult Validate(IDataConnection connection, ProfileModel profileModel)
        {
            WriteResult writeResult = new WriteResult();
            profileModel.ClearErrors("");

            if (string.IsNullOrWhiteSpace(profileModel.ProfileCode))
            {
                profileModel.AddError("ProfileCode", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["NewProfileName"].LabelText);
            }

            if (profileModel.EntityState == Common.EntityState.New && IsExistingProfile(connection, profileModel))
            {
                profileModel.AddError("Profile", "ValidationProfileAlreadyExists", profileModel.ProfileCode);
            }

            if (profileModel.IsPasswordProtected)
            {
                if (string.IsNullOrWhiteSpace(profileModel.EnteredPassword))
                {
                    profileModel.AddError("EnteredPassword", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["ProfilePassword"].LabelText);
                }

                if (string.IsNullOrWhiteSpace(profileModel.ReenteredPassword))
                {
                    profileModel.AddError("ReenteredPassword", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["ReenterProfilePassword"].LabelText);
                }

                if (!PasswordChecker.IsPasswordAccepted(profileModel.EnteredPassword, 4, false, false))
                {
                    profileModel.AddError("Password", "ValidationPasswordNotAccepted", profileModel.ProfileCode);
                }
            }

            // This check runs even for unprotected profiles. There, CorrectPasswordsIfNeeded has
            // already made both entries null, so they match.
            if (profileModel.EnteredPassword != profileModel.ReenteredPassword)
            {
                profileModel.AddError("Password", "ValidationEnteredPasswordsDoNotMatch", CommonAppCore.LabelDictionary["Password"].LabelText);
            }

            // The old password entered is encrypted through the model and must equal the model's
            // own Password, not a value reloaded from the database.
            var oldPasswordEncrypted = profileModel.GetEncryptedPassword(profileModel.EnteredOldPassword);
            if (oldPasswordEncrypted != profileModel.Password)
            {
                profileModel.AddError("EnteredOldPassword", "ValidationEnteredOldPasswordIsIncorrect");
            }

            // A new password equal to the old one is rejected only when the profile is protected
            // and both entries agree; a mismatch has already been reported above.
            if (profileModel.IsPasswordProtected && 
                profileModel.EnteredPassword == profileModel.ReenteredPassword &&
                ( profileModel.GetEncryptedPassword(profileModel.EnteredPassword) == oldPasswordEncrypted))
            {
                profileModel.AddError("EnteredPassword", "ValidationEnteredPasswordMatchesOldPassword");
            }

            writeResult.WriteState = profileModel.HasErrors ? WriteState.NotValid : writeResult.WriteState;
            return writeResult;
        }
        
        /// <summary>
        /// Codes are compared with string ==, which is ordinal and case-sensitive, so "Abc" and
        /// "abc" count as different profiles.
        /// </summary>
        private static bool IsExistingProfile(IDataConnection connection, ProfileModel profileModel)
        {
            bool result = false;
            var profiles = Entities.Profile.GetProfiles(connection);
            if (profiles.Any(x => x.ProfileCode == profileModel.ProfileCode))
            {
                result = true;
            }

            return result;
        }
    }

    /// <summary>
    /// Holds the display text, item text, item sub-text and a Value for a sub combo box entry. The
    /// properties are plain fields that do not use the base GetValue or SetValue storage.
    /// </summary>
    public class SubComboBoxItemModel : Model
    {
        private string _displayText;

        private string _itemDisplayText;

        private string _itemSubDisplayText;

        public string DisplayText 
        {
            get { return _displayText; }
            set { _displayText = value; }
        }

        public string ItemDisplayText
        {
            get { return _itemDisplayText; }
            set { _itemDisplayText = value; }
        }

        public string ItemSubDisplayText
        {
            get { return _itemSubDisplayText; }
            set { _itemSubDisplayText = value; }
        }

        public string Value { get; set; }
    }
}
