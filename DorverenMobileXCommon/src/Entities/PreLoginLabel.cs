/*
 * Stores the labels shown before login in the preferences database, one row per language tag, and
 * chooses which set to display. Labels from a server labels response are kept only when their Key
 * appears in the in-memory list CommonAppCore.PreLoginLabels, and are saved under the "Ln-User"
 * tag after all earlier Ln-User rows are deleted, inside one transaction. Reading prefers these
 * server rows, then falls back to stored in-memory labels for the current UI culture or en-US, and
 * seeds the table from the in-memory list when neither is found. CorrectPreLoginLabels brings the
 * stored rows of one language in line with the in-memory list.
 */
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using static Dorveren.MobileX.Common.Lib.CommonAppCore;

namespace Dorveren.MobileX.Common.Entities
{
    public class PreLoginLabel : Label
    {
        /// <summary>
        /// Language tag for rows that came from a server labels response; ReadLnLabels and
        /// DeleteAllLnUserLabels select rows by it, so it must never equal any of the culture tags
        /// below.
        /// </summary>
        private const string LANGUAGE_LN_USER = "Ln-User";

        /// <summary>
        /// These tags are CultureInfo names, so ReadLabelsInLocalDisplayLanguage can find rows by
        /// comparing them with CurrentUICulture.Name exactly.
        /// </summary>
        public const string LANGUAGE_US_ENGLISH = "en-US";
        public const string LANGUAGE_DUTCH = "nl-NL";
        public const string LANGUAGE_GERMAN = "de-DE";
        public const string LANGUAGE_FRENCH = "fr-FR";
        public const string LANGUAGE_SPANISH = "es-ES";
        public const string LANGUAGE_ITALIAN = "it-IT";
        public const string LANGUAGE_BRAZILIAN_PORTUGUESE = "pt-BR";
        public const string LANGUAGE_JAPANESE = "ja-JP";
        public const string LANGUAGE_RUSSIAN = "ru-RU";
        public const string LANGUAGE_SIMPLIFIED_CHINESE = "zh-Hans";

        [SQLite.PrimaryKeyAttribute, SQLite.AutoIncrementAttribute]
        public override int? Id { get; set; }


        // Needed to construct a reflection based PreLoginLabelCheck
        public PreLoginLabel()
        {
            // Language and Key are left unset here; only the text fields and Value get defaults.
            Text = "";
            Set = "";
            Group = "";
            Value = 0;
        }


        // Needed when we create PreLoginLabels from labels while reading local strings
        public PreLoginLabel(Label label, string language)
        {
            // Id is not copied, so the new object starts without a key of its own.
            Language = language;
            Key = label.Key;
            Set = label.Set;
            Group = label.Group;
            Text = label.Text;
            Value = label.Value;
        }


        /// <summary>
        /// Saves labels from IBde LabelsResponse.
        /// 
        /// Labels that are not pre login labels are not saved.
        /// </summary>
        public static void SaveLabelsResponse(LnBdeResponseData<LabelsBde> labelsResponse)
        {
            // Each SaveLabels call starts by deleting every Ln-User row, so when the response
            // holds several data areas only the labels of the last area remain stored.
            foreach (var labels in labelsResponse.QueryResponse.DataArea)
            {
                PreLoginLabel.SaveLabels(labels.Labels.Labels);
            }
        }

       
        /// <summary>
        /// Saves labels.
        /// 
        /// Labels that are not pre login labels are not saved.
        /// </summary>
        public static void SaveLabels(List<Label> labels)
        {
            // The delete and all inserts run in one transaction, so the Ln-User rows are replaced
            // as a group.
            PreferencesDataConnection.RunInTransaction(() =>
            {
                DeleteAllLnUserLabels();

                foreach (Label label in labels)
                {
                    // The match is on Key alone; Set and Group of the incoming label are not
                    // compared, and labels whose Key is not in the in-memory list are dropped.
                    if (IsAPreLoginLabel(label))
                    {
                        var newPreLoginLabel = new PreLoginLabel(label, LANGUAGE_LN_USER);
                        newPreLoginLabel.Write(PreferencesDataConnection);
                    }
                }
            });
        }


        /// <summary>
        /// Reads pre login labels with the following fallback system:
        /// - If we read Ln-User labels and we read the same amount or more than there are available hard coded PreLoginLabels, 
        ///   we return those
        /// - If we read Ln-User labels but this list doesn't contain all hard coded PreLoginLabels, we return the hard coded PreLoginLabels
        /// - If we have no Ln-User labels and no hard coded PreLoginLabels, we create them and return them
        /// </summary>
        public static List<PreLoginLabel> ReadPreLoginLabels()
        {
            List<PreLoginLabel> preLoginLabels = null;
            List<PreLoginLabel> lnLabels = ReadLnLabels();
            List<PreLoginLabel> hardCodedLabels = ReadHardCodedLabels();

            // Compares counts, not keys: with 12 rows for the chosen culture, 15 Ln-User rows win
            // but 10 do not. With no Ln-User rows, stored culture rows are used if any exist.
            if (lnLabels.Count > 0 && hardCodedLabels.Count <= lnLabels.Count)
            {
                preLoginLabels = lnLabels;
            }
            else if (hardCodedLabels.Count > 0)
            {
                preLoginLabels = hardCodedLabels;
            }
            else
            {
                // Reached only when no rows exist for the current culture or en-US; every
                // in-memory entry in every language is written, then the read is repeated. If the
                // in-memory list has neither language, the result is an empty list, never null.
                CreateHardCodedPreLoginLabels();
                preLoginLabels = ReadHardCodedLabels();
            }

            return preLoginLabels;
        }


        // Easy debugging...
        public override string ToString()
        {
            // For Language "nl-NL", Key "K1", Text "T" and Set "S" this gives "nl-NL K1  T (Set:
            // S)", with two spaces before the text.
            return Language + " " + Key + "  " + Text + " (Set: " + Set + ")";
        }


        /*
         * Hard coded pre login labels update.
         */
        #region HardCodedPreLoginLabelsFixes

        internal static void CorrectPreLoginLabels(IDataConnection dataConnection, string language)
        {
            Logger.MigrationAction("Correct PreLoginLabels for language " + language + ".", dataConnection.GetTableName<PreLoginLabel>(false, false));

            // Read once; later deletes in this method do not refresh this list.
            List<PreLoginLabel> preLoginLabels = ReadLabels(language);

            // Only in-memory entries of the given language are checked; stored rows whose Key and
            // Set match no entry are left as they are.
            foreach (PreLoginLabel preLoginLabel in CommonAppCore.PreLoginLabels.Where(x => x.Language == language))
            {
                // Correcting existing entries or adding non-existing entries
                List<PreLoginLabel> existingPreLoginLabels = preLoginLabels.Where(x => x.Key == preLoginLabel.Key && x.Set == preLoginLabel.Set && x.Text == preLoginLabel.Text).ToList();
                // The match uses Key, Set and Text; Group is not compared. With no exact match the
                // in-memory entry is written.
                if (existingPreLoginLabels.Count == 0)
                {
                    preLoginLabel.Write(dataConnection);
                }
                else
                {
                    // The first exact match is kept and the rest are deleted; with three identical
                    // rows, two are removed.
                    bool first = true;
                    foreach (PreLoginLabel existingPreLoginLabel in existingPreLoginLabels)
                    {
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            // Deleting duplicates
                            existingPreLoginLabel.Delete(dataConnection);
                        }
                    }
                }

                // Deleting existing entries where text does not match
                foreach (PreLoginLabel existingPreLoginLabel in preLoginLabels.Where(x => x.Key == preLoginLabel.Key && x.Set == preLoginLabel.Set && x.Text != preLoginLabel.Text))
                {
                    // Together with the steps above, this leaves one row per Key and Set whose
                    // text equals the in-memory entry.
                    existingPreLoginLabel.Delete(dataConnection);
                }
            }
        }

        #endregion


        /*
         * Read PreLoginLabel help methods
         */
        #region ReadPreLoginLabelsHelpMethods

        private static List<PreLoginLabel> ReadHardCodedLabels()
        {
            List<PreLoginLabel> preLoginLabels = new List<PreLoginLabel>();

            // The comparison is exact, so a culture such as "de-AT" finds no "de-DE" rows and
            // falls through to en-US.
            List<PreLoginLabel> labelsInLocalDisplayLanguage = ReadLabelsInLocalDisplayLanguage();
            if (labelsInLocalDisplayLanguage.Count > 0)
            {
                preLoginLabels = labelsInLocalDisplayLanguage;
            }
            else
            {
                List<PreLoginLabel> usEnglishLabels = ReadUsEnglishLabels();
                if (usEnglishLabels.Count > 0)
                {
                    preLoginLabels = usEnglishLabels;
                }
            }

            // Returns an empty list when neither language has rows, which makes ReadPreLoginLabels
            // seed the table.
            return preLoginLabels;
        }


        private static List<PreLoginLabel> ReadLabelsInLocalDisplayLanguage()
        {
            return ReadLabels(CultureInfo.CurrentUICulture.Name);
        }


        private static List<PreLoginLabel> ReadLnLabels()
        {
            return ReadLabels(LANGUAGE_LN_USER);
        }


        private static List<PreLoginLabel> ReadUsEnglishLabels()
        {
            return ReadLabels(LANGUAGE_US_ENGLISH);
        }


        private static List<PreLoginLabel> ReadLabels(string language)
        {
            // Language is passed as a query parameter, not inserted into the SQL text.
            return PreferencesDataConnection.Query<PreLoginLabel>("SELECT *" +
                                                                  "  FROM PreLoginLabel" +
                                                                  "  WHERE Language = ? ",
                                                                  language);
        }


        private static void CreateHardCodedPreLoginLabels()
        {
            // Every entry of every language is written in one transaction.
            var pDML = PreferencesDataConnection;
            pDML.RunInTransaction(() =>
            {
                foreach (PreLoginLabel preLoginLabel in CommonAppCore.PreLoginLabels)
                {
                    preLoginLabel.Write(pDML);
                }
            });
        }


        #endregion


        /*
         * Other PreLoginLabelHelpMethods
         */
        #region OtherPreLoginLabelHelpMethods

        private static bool IsAPreLoginLabel(Label label)
        {
            // Key alone decides; the same Key in any language or set counts.
            return CommonAppCore.PreLoginLabels.Exists(x => x.Key == label.Key);
        }


        private static void DeleteAllLnUserLabels()
        {
            List<PreLoginLabel> lnUserLabels = ReadLnLabels();
            if (lnUserLabels != null)
            {
                foreach (PreLoginLabel lnUserLabel in lnUserLabels)
                {
                    // Rows are deleted one at a time; SaveLabels calls this inside its
                    // transaction.
                    lnUserLabel.Delete(PreferencesDataConnection);
                }
            }
        }

        #endregion
    }
}
