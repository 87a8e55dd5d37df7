/*
 * Records, for each label reference used before login and for each of ten language tags, whether
 * the in-memory list CommonAppCore.PreLoginLabels holds that label and whether its text differs
 * from the en-US text. Callers register references with AddUsedLabel into a static LabelDictionary
 * kept for the life of the process. UpdateUsedPreLoginLabels then writes or updates one row per
 * used reference and language, and afterwards marks existing rows available when an in-memory
 * entry matches them. Rows are looked up by Key, Set, Group and Language with SQL that lets a
 * stored NULL Set or Group match a null or empty argument.
 */
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using static Dorveren.MobileX.Common.Lib.CommonAppCore;

namespace Dorveren.MobileX.Common.Entities
{
    public class PreLoginLabelCheck : Entity
    {
        [SQLite.PrimaryKeyAttribute, SQLite.AutoIncrementAttribute]
        public override int? Id { get; set; }

        /// <summary>
        /// Static and shared by all callers; no member here removes entries, so references collect
        /// until the process ends.
        /// </summary>
        private static LabelDictionary _usedPreLoginLabels = new LabelDictionary();

        public bool IsLabelUsed { get; set; }
        public bool IsLabelAvailable {get; set; }

        public string Language { get; set; }
        public string Key { get; set; }
        public string Set { get; set; }
        public string Group { get; set; }

        public string Text { get; set; }

        public bool SeemsTranslated { get; set; }

        public static void AddUsedLabel(Reference label)
        {
            // Making sure we have a new unique instance.
            if (!_usedPreLoginLabels.Labels.Contains(label))
            {
                _usedPreLoginLabels.Labels.Add(label);
            }
        }

        public static void UpdateUsedPreLoginLabels(IDataConnection dataConnection)
        {
            // Runs in this order: the first step creates or updates rows for used labels, and the
            // second can then set IsLabelAvailable on rows it finds still unavailable.
            RegisterUsedLabels(dataConnection);
            UpdateAvailabilityOfUsedLabels(dataConnection);
        }

        private static void RegisterUsedLabels(IDataConnection dataConnection)
        {
            List<PreLoginLabel> availablePreLoginLabels = CommonAppCore.PreLoginLabels;

            foreach (Reference usedLabel in _usedPreLoginLabels.Labels)
            {
                // Each used reference gets one row per language; five references produce fifty
                // writes.
                string language = PreLoginLabel.LANGUAGE_US_ENGLISH;
                WriteUsedRecord(dataConnection, availablePreLoginLabels, usedLabel, language);
                
                language = PreLoginLabel.LANGUAGE_DUTCH;
                WriteUsedRecord(dataConnection, availablePreLoginLabels, usedLabel, language);
                language = PreLoginLabel.LANGUAGE_GERMAN;
                WriteUsedRecord(dataConnection, availablePreLoginLabels, usedLabel, language);
                language = PreLoginLabel.LANGUAGE_FRENCH;
                WriteUsedRecord(dataConnection, availablePreLoginLabels, usedLabel, language);
                language = PreLoginLabel.LANGUAGE_SPANISH;
                WriteUsedRecord(dataConnection, availablePreLoginLabels, usedLabel, language);
                language = PreLoginLabel.LANGUAGE_ITALIAN;
                WriteUsedRecord(dataConnection, availablePreLoginLabels, usedLabel, language);
                language = PreLoginLabel.LANGUAGE_BRAZILIAN_PORTUGUESE;
                WriteUsedRecord(dataConnection, availablePreLoginLabels, usedLabel, language);
                language = PreLoginLabel.LANGUAGE_JAPANESE;
                WriteUsedRecord(dataConnection, availablePreLoginLabels, usedLabel, language);
                language = PreLoginLabel.LANGUAGE_RUSSIAN;
                WriteUsedRecord(dataConnection, availablePreLoginLabels, usedLabel, language);
                language = PreLoginLabel.LANGUAGE_SIMPLIFIED_CHINESE;
                WriteUsedRecord(dataConnection, availablePreLoginLabels, usedLabel, language);
            }
        }

        private static void WriteUsedRecord(IDataConnection dataConnection, List<PreLoginLabel> availablePreLoginLabels, Reference usedLabel, string language)
        {
            // An existing row is reused with its Id, so only a missing row starts as a new
            // instance.
            PreLoginLabelCheck usageStatistic = Get(dataConnection, usedLabel, language);
            if (usageStatistic == null)
            {
                // The record does not exist. We create a new instance.
                usageStatistic = new PreLoginLabelCheck();
            }

            usageStatistic.Key = usedLabel.Key;
            usageStatistic.Set = usedLabel.Set;
            usageStatistic.Group = usedLabel.Group;
            usageStatistic.IsLabelUsed = true;
            // The match compares Key, Group and Language but not Set, so an entry with another Set
            // still counts as available.
            usageStatistic.IsLabelAvailable = availablePreLoginLabels.Any(x => AvailableLabelMatchesUsedLabel(x, usedLabel, language));
            // Stays null when no entry matches in this language.
            usageStatistic.Text = availablePreLoginLabels.Where(x => AvailableLabelMatchesUsedLabel(x, usedLabel, language)).FirstOrDefault()?.Text;
            usageStatistic.Language = language;
            if (language != PreLoginLabel.LANGUAGE_US_ENGLISH)
            {
                // Compares with the en-US text: German "Anmelden" against English "Log in" gives
                // true, identical text gives false, and if both texts are missing, null equals
                // null and the result is false.
                usageStatistic.SeemsTranslated = availablePreLoginLabels.Where(x => AvailableLabelMatchesUsedLabel(x, usedLabel, PreLoginLabel.LANGUAGE_US_ENGLISH)).FirstOrDefault()?.Text != usageStatistic.Text;
            }
            else
            {
                // For en-US there is nothing to compare with, so it is true whenever a text was
                // found.
                usageStatistic.SeemsTranslated = usageStatistic.Text != null;
            }

            usageStatistic.Write(dataConnection);
        }

        private static bool AvailableLabelMatchesUsedLabel(PreLoginLabel availableLabel, Reference usedLabel, string language)
        {
            return availableLabel.Key == usedLabel.Key &&
                   availableLabel.Group == usedLabel.Group &&
                   availableLabel.Language == language;
        }

        private static void UpdateAvailabilityOfUsedLabels(IDataConnection dataConnection)
        {
            foreach (PreLoginLabel availableLabel in CommonAppCore.PreLoginLabels)
            {
                // Looks up by the entry's Key, Set, Group and Language; this step only updates
                // rows that exist and never creates them.
                PreLoginLabelCheck usageStatistic = PreLoginLabelCheck.Get(dataConnection, availableLabel);
                if (usageStatistic != null && !usageStatistic.IsLabelAvailable)
                {
                    usageStatistic.IsLabelAvailable = true;
                    usageStatistic.Text = availableLabel.Text;
                    // Rows that are already available keep their text; only rows switched to
                    // available get the in-memory text.
                    usageStatistic.Write(dataConnection);
                }
            }
        }

        private static PreLoginLabelCheck Get(IDataConnection dataConnection, Reference reference, string language)
        {
            string query = GetQuery();
            return dataConnection.Query<PreLoginLabelCheck>(query, reference.Key, reference.Set, reference.Group, language).FirstOrDefault();
        }

        private static PreLoginLabelCheck Get(IDataConnection dataConnection, PreLoginLabel preLoginLabel)
        {
            string query = GetQuery();
            return dataConnection.Query<PreLoginLabelCheck>(query, preLoginLabel.Key, preLoginLabel.Set, preLoginLabel.Group, preLoginLabel.Language).FirstOrDefault();
        }

        private static string GetQuery()
        {
            // SQL NULL never equals anything, hence the IS NULL branches; ?2 and ?3 are reused
            // numbered parameters. A stored NULL Set matches an argument of null or "", but a
            // stored "" does not match a null argument.
            return "SELECT *" +
                   "  FROM PreLoginLabelCheck AS PLL" +
                   " WHERE PLL.Key = ?1 AND " +
                   "(PLL.[Set] = ?2 OR (PLL.[Set] IS NULL AND ?2 IS NULL) OR (PLL.[Set] IS NULL AND ?2 = '')) AND " +
                   "(PLL.[Group] = ?3 OR (PLL.[Group] IS NULL AND ?3 IS NULL) OR (PLL.[Group] IS NULL AND ?3 = '')) AND " +
                   "PLL.Language = ?4";
        }

        public void Write(IDataConnection dataConnection)
        {
            dataConnection.WriteObject(this);
        }


        public void Insert(IDataConnection dataConnection)
        {
            dataConnection.Insert(this);
        }

        public void Delete(IDataConnection dataConnection)
        {
            dataConnection.DeleteObject(this);
        }
    }
}
