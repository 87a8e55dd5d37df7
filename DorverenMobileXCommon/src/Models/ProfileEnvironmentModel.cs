/*
 * Creates, flags and deletes the rows that link a profile to an environment. Insert validates the
 * model, then copies its values onto a fresh ProfileEnvironment entity and inserts that entity.
 * Validation errors are recorded on the model. Deleting an environment also removes its
 * credential. It then either deletes the profile, if no environment is left, or moves the
 * profile's current environment to another one.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.Models
{
    public class ProfileEnvironmentModel : ProfileEnvironment
    {
        public ProfileEnvironmentModel(String profileCode, string environment)
        {
            this.ProfileCode = profileCode;
            this.EnvironmentCode = environment;
        }

        public static void WriteConnectedAtLeastOnce(IDataConnection dataConnection, String profileCode, String environment, Boolean connectedAtLeastOnce)
        {
            var profileEnvironment = ProfileEnvironment.GetProfileEnvironment(dataConnection, profileCode, environment);
            // Marks the fetched row as Read before the flag is changed and the row is written
            // back.
            profileEnvironment.EntityState = EntityState.Read;
            profileEnvironment.ConnectedAtLeastOnce = connectedAtLeastOnce;
            profileEnvironment.Write(dataConnection);
        }

        public static WriteResult Insert(IDataConnection connection, ProfileEnvironmentModel profileEnvironmentModel)
        {
            profileEnvironmentModel.EntityState = EntityState.New;
            WriteResult result = Validate(connection, profileEnvironmentModel);
            // Only NotValid blocks the insert, because Validate otherwise leaves the default
            // WriteState untouched.
            if (result.WriteState != WriteState.NotValid)
            {
                //Create a new ProfileEnvironment Item
                var profileEnvironment = ProfileEnvironment.New<ProfileEnvironment>();
                profileEnvironment.ProfileCode = profileEnvironmentModel.ProfileCode;
                profileEnvironment.EnvironmentCode = profileEnvironmentModel.EnvironmentCode;
                profileEnvironment.ConnectedAtLeastOnce = profileEnvironmentModel.ConnectedAtLeastOnce;
                result = profileEnvironment.Insert(connection);
                if (result.IsSuccessful)
                {
                    // Original values are refreshed on the inserted entity only after a successful
                    // insert.
                    profileEnvironment.UpdateOriginalValues();
                }
            }

            return result;
        }


        private static WriteResult Validate(IDataConnection connection, ProfileEnvironmentModel profileEnvironmentModel)
        {
            WriteResult result = new WriteResult();

            //Clear all existing errors
            profileEnvironmentModel.ClearErrors("");

            if (String.IsNullOrWhiteSpace(profileEnvironmentModel.ProfileCode))
            {
                profileEnvironmentModel.AddError("ProfileCode", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["NewProfileName"].LabelText);
            }

            if (String.IsNullOrWhiteSpace(profileEnvironmentModel.EnvironmentCode))
            {

                profileEnvironmentModel.AddError("EnvironmentCode", "ValidationFieldCannotBeEmpty", CommonAppCore.LabelDictionary["Description"].LabelText);
            }

            // Runs even when a code is blank, so several errors can build up on the model. For
            // example, adding environment "X" to profile "A" a second time records
            // EnvironmentXAlreadyExists on EnvironmentCode.
            if (ProfileEnvironment.ProfileEnvironmentExists(connection, profileEnvironmentModel.ProfileCode,
                profileEnvironmentModel.EnvironmentCode))
            {
                profileEnvironmentModel.AddError("EnvironmentCode", "EnvironmentXAlreadyExists", profileEnvironmentModel.EnvironmentCode);
            }

            // The result is marked NotValid whenever any error was recorded above.
            result.WriteState = profileEnvironmentModel.HasErrors ? WriteState.NotValid : result.WriteState;
            return result;
        }

        public static DeleteResult DeleteProfileEnvironment(IDataConnection dataConnection,
            String profileCode, String environmentCode)
        {
            DeleteResult deleteResult = ProfileEnvironment.GetProfileEnvironment(dataConnection, profileCode, environmentCode)
                .Delete(dataConnection);

            if (deleteResult.IsSuccessful)
            {
                ProfileEnvironmentCredential credential = ProfileEnvironmentCredential.GetCredential(dataConnection, profileCode, environmentCode);
                // The credential is deleted only when the one returned matches both codes.
                // Otherwise deleteResult keeps the environment delete's result.
                if (credential.ProfileCode == profileCode &&
                    credential.EnvironmentCode == environmentCode)
                {
                    deleteResult = credential.Delete(dataConnection);
                }

                if (deleteResult.IsSuccessful)
                {
                    var profile = Profile.GetProfile(dataConnection, profileCode);

                    // Once the last environment of the profile is gone, the profile itself is
                    // deleted and its result becomes the one returned.
                    if (!ProfileEnvironment.AnyEnvironmentForProfileExist(dataConnection, profileCode))
                    {
                        deleteResult = profile.Delete(dataConnection);
                    }
                    else if (profile.CurrentEnvironmentCode == environmentCode)
                    {  //Set it to the first environment...
                        // Reads the remaining environments through PreferencesDataConnection
                        // rather than the connection passed in. If none is found, the current
                        // environment code is left unchanged, but the profile is still written.
                        var profileEnvironment = ProfileEnvironment.GetProfileEnvironments(CommonAppCore.PreferencesDataConnection, profile.ProfileCode).FirstOrDefault();
                        if (profileEnvironment != null)
                        {
                            profile.CurrentEnvironmentCode = profileEnvironment.EnvironmentCode;
                        }
                        // The result of this write is not part of the returned DeleteResult.
                        profile.Write(CommonAppCore.PreferencesDataConnection);
                    }
                }
            }

            return deleteResult;

        }


    }
}
