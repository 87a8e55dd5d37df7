/*
 * Stores named settings for a profile in an environment. Each row carries the three key columns,
 * one typed value among string, integer, double, boolean and date-time columns, and an optional
 * IsReadonly flag. The typed constructors fill in the keys and the value column that matches the
 * argument's type, and GetSetting and GetSettings read rows by the key columns. Unlike the other
 * entities here, Write, Insert and Delete return nothing, and Delete passes the whole instance to
 * DeleteObject instead of an Id. ToString joins the keys and any values that are set into one
 * line.
 */
using Dorveren.MobileX.Common.Lib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace Dorveren.MobileX.Common.Entities
{
    /// <summary>
    /// One typed setting for a profile and environment. Only the value column that matches the
    /// constructor used gets set, and the others stay null.
    /// </summary>
    public class ProfileEnvironmentSetting : Entity
    {
        /// <summary>
        /// Parameterless for the ORM's reflection-based materialisation.
        /// </summary>
        public ProfileEnvironmentSetting()
        {
            // Do not use in code. This is to be used by reflection code only.
        }


        /// <summary>
        /// The typed constructors differ only in which value property they assign. C# overload
        /// resolution picks one by the type of the last argument, so passing 5 selects the int
        /// constructor and 5.0 selects the double one.
        /// </summary>
        public ProfileEnvironmentSetting(string profileCode, string environmentcode, string setting, string stringValue)
        {
            ProfileCode = profileCode;
            EnvironmentCode = environmentcode;
            Setting = setting;
            StringValue = stringValue;
        }


        public ProfileEnvironmentSetting(string profileCode, string environmentcode, string setting, int integerValue)
        {
            ProfileCode = profileCode;
            EnvironmentCode = environmentcode;
            Setting = setting;
            IntegerValue = integerValue;
        }


        public ProfileEnvironmentSetting(string profileCode, string environmentcode, string setting, bool booleanValue)
        {
            ProfileCode = profileCode;
            EnvironmentCode = environmentcode;
            Setting = setting;
            BooleanValue = booleanValue;
        }


        /// <summary>
        /// There is no DateTime constructor, so DateTimeValue can only be set through its property.
        /// </summary>
        public ProfileEnvironmentSetting(string profileCode, string environmentcode, string setting, double doubleValue)
        {
            ProfileCode = profileCode;
            EnvironmentCode = environmentcode;
            Setting = setting;
            DoubleValue = doubleValue;
        }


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

        public string Setting
        {
            get => GetValue<string>(nameof(Setting));
            set => SetValue(nameof(Setting), value);
        }

        public string StringValue
        {
            get => GetValue<string>(nameof(StringValue));
            set => SetValue(nameof(StringValue), value);
        }

        /// <summary>
        /// Declared nullable so that this column can stay null when another typed column carries
        /// the value.
        /// </summary>
        public int? IntegerValue
        {
            get => GetValue<int?>(nameof(IntegerValue));
            set => SetValue(nameof(IntegerValue), value);
        }

        public double? DoubleValue
        {
            get => GetValue<double?>(nameof(DoubleValue));
            set => SetValue(nameof(DoubleValue), value);
        }

        public bool? BooleanValue
        {
            get => GetValue<bool?>(nameof(BooleanValue));
            set => SetValue(nameof(BooleanValue), value);
        }

        public DateTime? DateTimeValue
        {
            get => GetValue<DateTime?>(nameof(DateTimeValue));
            set => SetValue(nameof(DateTimeValue), value);
        }

        /// <summary>
        /// Stored alongside the value like any other column. Nothing in this class checks it before
        /// Write, Insert or Delete.
        /// </summary>
        public bool? IsReadonly
        {
            get => GetValue<bool?>(nameof(IsReadonly));
            set => SetValue(nameof(IsReadonly), value);
        }

        /// <summary>
        /// Never returns null. A missing setting gives a new, unsaved instance with the three keys
        /// filled in and every value null.
        /// </summary>
        public static ProfileEnvironmentSetting GetSetting(IDataConnection dataConnection, string profileCode, string environmentCode, string setting)
        {
            // All three keys must match. With duplicates, the first row returned wins, and no
            // ORDER BY fixes which one that is.
            List<ProfileEnvironmentSetting> list = dataConnection.Query<ProfileEnvironmentSetting>("SELECT PES.* " +
                                                                                                  "FROM ProfileEnvironmentSetting AS PES " +
                                                                                                  "WHERE PES.ProfileCode = ?1 AND " +
                                                                                                  "PES.EnvironmentCode = ?2 AND " +
                                                                                                  "PES.Setting = ?3",
                                                                                                   profileCode, environmentCode, setting);

            if (list.Count > 0)
            {
                return list.FirstOrDefault();
            }

            // Unlike the blank fallbacks in ProfileEnvironment and ProfileEnvironmentCredential,
            // this fallback has its keys filled in. A caller can set one value property and pass
            // the instance straight to Write.
            return new ProfileEnvironmentSetting() { ProfileCode = profileCode, EnvironmentCode = environmentCode, Setting = setting };
        }

        public static List<ProfileEnvironmentSetting> GetSettings(IDataConnection dataConnection, string profileCode, string environmentCode)
        {
            // No ordering is requested, so the settings come back in whatever order the query
            // yields.
            return dataConnection.Query<ProfileEnvironmentSetting>("SELECT PES.* " +
                                                                  "FROM ProfileEnvironmentSetting AS PES " +
                                                                  "WHERE PES.ProfileCode = ?1 AND " +
                                                                  "PES.EnvironmentCode = ?2",
                                                                   profileCode, environmentCode);
        }

        /// <summary>
        /// The count returned by WriteObject is discarded, so the caller gets no signal about
        /// whether anything was written.
        /// </summary>
        public void Write(IDataConnection dataConnection)
        {
            dataConnection.WriteObject(this);
        }


        public void Insert(IDataConnection dataConnection)
        {
            // As with Write, the result of Insert is not passed back to the caller.
            dataConnection.Insert(this);
        }

        public void Delete(IDataConnection dataConnection)
        {
            // Passes the whole instance rather than an Id, unlike the Delete methods of the other
            // entities.
            dataConnection.DeleteObject(this);
        }


        public override string ToString()
        {
            // For example, profile P1, environment E1 and setting Theme with IntegerValue 3 give
            // "P1, E1, Theme: 3". Double and date-time values are formatted with the current
            // culture.
            StringBuilder sb = new StringBuilder(ProfileCode);
            // Null values append nothing, so the single value that is set shows up after the
            // colon.
            sb.Append(", ").Append(EnvironmentCode).Append(", ").Append(Setting).Append(": ").Append(StringValue).Append(IntegerValue).Append(DoubleValue).Append(BooleanValue).Append(DateTimeValue);
            return sb.ToString();
        }
    }
}
