/*
 * Reads and writes localized label rows in the local SQLite Label table, one row per label and
 * language. GetLabels reads through the shared CommonAppCore.DataConnection and falls back in
 * steps when a language has no rows. LabelsPresent and LabelsPresentInAllLanguages only need to
 * know that rows exist, so each of their queries stops at one row. The write and delete helpers
 * take the connection as an argument, and SaveLabels in LabelsBde calls them inside one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Sync;
using SQLite;

namespace Dorveren.MobileX.Common.Entities
{
    public class Label : Entity
    {
        /// <summary>
        /// AutoIncrement lets SQLite number new rows itself, so labels read from XML can be stored
        /// without an Id.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public override int? Id
        {
            get;
            set;
        }

        public string Language
        {
            get;
            set;
        }

        [XmlElement("Key")]
        public string Key
        {
            get;
            set;
        }

        [XmlElement("Set")]
        public string Set
        {
            get;
            set;
        }

        [XmlElement("Group")]
        public string Group
        {
            get;
            set;
        }

        /// <summary>
        /// The value comes from the XML element "Description", but the table column and the
        /// GetLabels queries use the property name Text.
        /// </summary>
        [XmlElement("Description")]
        public string Text
        {
            get;
            set;
        }

        [XmlElement("Value")]
        public int Value
        {
            get;
            set;
        }

        /// <summary>
        /// There are three steps, each tried only when the one before returned null or nothing: the
        /// given language, then the rows whose Language is '2', then every label ordered by
        /// Language. For example, a code with no rows and an empty '2' set gives back all labels. A
        /// null code is queried as an empty string, and the result can still be empty.
        /// </summary>
        public static List<Label> GetLabels(string languageCode)
        {
            List<Label> labelLanguageCodeList = CommonAppCore.DataConnection.Query<Label>("SELECT Id, \"Set\", \"Group\", Key, Text, Value, Language FROM Label WHERE Language = ?", languageCode ?? string.Empty);

            if (labelLanguageCodeList == null || labelLanguageCodeList.Count == 0)
            {
                labelLanguageCodeList = CommonAppCore.DataConnection.Query<Label>("SELECT Id, \"Set\", \"Group\", Key, Text, Value FROM Label WHERE Language = '2'");
            }

            if (labelLanguageCodeList == null || labelLanguageCodeList.Count == 0)
            {
                labelLanguageCodeList = CommonAppCore.DataConnection.Query<Label>("SELECT Id, \"Set\", \"Group\", Key, Text, Value, Language FROM Label ORDER BY Language");
            }

            return labelLanguageCodeList;
        }

        /// <summary>
        /// Check if Labels are present in Label table
        /// </summary>
        /// <returns>True - labels found. False - no labels found.</returns>
        public static bool LabelsPresent()
        {
            List<Label> labelList = CommonAppCore.DataConnection.Query<Label>("SELECT Id FROM Label LIMIT 1");

            return labelList.Count > 0;
        }

        /// <summary>
        /// Check if labels for each language are present in Label table.
        /// </summary>
        /// <returns>True - Each language has some labels in table. False - At least one language doesn't have any labels.</returns>
        public static bool LabelsPresentInAllLanguages()
        {
            // A null or empty language list returns false, so having no languages counts as not
            // all present.
            List<Language> languageList = Dorveren.MobileX.Common.Entities.Language.GetLanguages(false);
            if (languageList == null || languageList.Count() == 0)
            {
                return false;
            }
            
            foreach (Language language in languageList)
            {
                // One row is enough for each language, and the loop returns false at the first
                // language that has none.
                List<Label> labelList = CommonAppCore.DataConnection.Query<Label>("SELECT Id FROM Label WHERE Language = ? LIMIT 1", language.LanguageCode ?? string.Empty);
                if (labelList.Count == 0)
                {
                    return false;
                }
            }

            return true;
        }

        public void Write(IDataConnection connection)
        {
            connection.WriteObject(this);
        }

        public void Delete(IDataConnection connection)
        {
            connection.DeleteObject(this);
        }

        public static void DeleteAllRecords(IDataConnection connection)
        {
            connection.DeleteAll<Label>();
        }

        /// <summary>
        /// SaveLabels calls this before inserting the downloaded labels for the same language, so
        /// those labels replace the old ones.
        /// </summary>
        public static void DeleteAllLabelsForLanguage(IDataConnection connection, string language)
        {
            string sqlCommand = "DELETE  FROM Label WHERE Language = @language";
            DataCommand dataCommand = new DataCommand(connection, sqlCommand);
            dataCommand.Bind("@language", language);
            dataCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Whatever Language the label held is overwritten, so the row is stored under the language
        /// passed in.
        /// </summary>
        public void Insert(IDataConnection connection, string language)
        {
            this.Language = language;
            connection.WriteObject(this);
        }
    }
}
