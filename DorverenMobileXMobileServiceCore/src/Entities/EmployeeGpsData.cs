/*
 * Records an employee's GPS position at a given registration time as a SQLite entity that has a
 * History subclass for its Call-style history table. Rows are keyed by Employee, PKS and
 * RegistrationDate unless a Pk is stored explicitly. GetLatestEmployeeGpsData finds the newest
 * position in two steps, and the readable identifier is built by reloading the row by Pk and
 * showing the employee together with the long-formatted registration time.
 */
using System;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// EmployeeGpsData entity
    /// </summary>
    public class EmployeeGpsData : SubmittableEntity
    {
        [Table("EmployeeGpsData_History")]
        internal class History : EmployeeGpsData, IHistory
        {
            public History()
            {
                // Each new history snapshot takes the current UTC time and defaults to an Update
                // action.
                TimeStamp = DateTimeUtils.GetUtcNow();
                Action = HistoryAction.Update;
            }
            [PrimaryKey, AutoIncrement]
            public int HistoryId { get { return GetValue<int>("HistoryId"); } set { SetValue<int>("HistoryId", value); } }
            public DateTime? TimeStamp { get { return GetValue<DateTime?>("TimeStamp"); } set { SetValue<DateTime?>("TimeStamp", value); } }
            [Column("Action"), MaxLength(10)]
            public string ActionString { get { return GetValue<string>("Action"); } set { SetValue<string>("Action", value); } }
            [Ignore]
            public HistoryAction Action { get { return GetEnum<HistoryAction>("Action"); } set { SetEnum<HistoryAction>("Action", value, false); } }

            public override int? Id { get { return base.Id; } set { base.Id = value; } }
            public override string Pk { get { return base.Pk; } set { base.Pk = value; } }
        }
        /// <inheritdoc />
        public override int? Id { get => null; set { } }

        /// <inheritdoc />
        [PrimaryKey, MaxLength(255)]
        public override string Pk
        {
            // Without a stored Pk the key is composed by string interpolation, so it changes
            // whenever Employee or RegistrationDate changes before a Pk is stored.
            get { return GetValue<string>("Pk") ?? $"{Employee}{PKS}{RegistrationDate}"; }
            set { SetNewValue(value, "Pk"); }
        }
        public string Employee { get { return GetValue<string>("Employee"); } set { SetNewValue(value, "Employee"); } }
        public DateTime? RegistrationDate { get { return GetValue<DateTime?>("RegistrationDate"); } set { SetNewValue(value, "RegistrationDate"); } }
        public double? Latitude { get { return GetValue<double?>("Latitude"); } set { SetNewValue(value, "Latitude"); } }
        public double? Longitude { get { return GetValue<double?>("Longitude"); } set { SetNewValue(value, "Longitude"); } }

        /// <summary>
        /// Gets the most recent EmployeeGpsData register
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static EmployeeGpsData GetLatestEmployeeGpsData(IDataConnection connection)
        {
            // An aggregate without GROUP BY always returns one row, so FirstOrDefault is not null
            // here; on an empty table the MAX, and thus RegistrationDate, is null.
            string sqlGetLatest = "SELECT MAX(RegistrationDate) AS RegistrationDate FROM EmployeeGpsData";
            DateTime? latestRegistrationDate = connection.Query<EmployeeGpsData>(sqlGetLatest).FirstOrDefault().RegistrationDate;
            // An empty table gives null instead of a record.
            if (latestRegistrationDate == null)
            {
                return null;
            }
            
            // Several rows can share the latest timestamp; only the first one returned by the
            // query is used.
            string sql = $@"SELECT EGD.* FROM EmployeeGpsData AS EGD WHERE EGD.RegistrationDate = ?1";
            return connection.Query<EmployeeGpsData>(sql, new object[] { latestRegistrationDate })
                             .FirstOrDefault();
        }

        /// <inheritdoc />
        public override string GetObjectType()
        {
            return typeof(EmployeeGpsData).Name;
        }

        /// <inheritdoc/>
        public override string GetObjectPk()
        {
            return Pk;
        }

        /// <inheritdoc />
        public override string GetEntityKey()
        {
            // The entity key is always an empty string, unlike Pk, which GetObjectPk returns.
            return "";
        }

        /// <summary>
        /// Gets EmployeGpsData readable identifier
        /// </summary>
        private class EmployeeGpsDataReadableIdentifier : Model
        {
            public string Employee { get; set; }
            public DateTime? RegistrationDate { get; set; }
            public int? SequenceNumber { get; set; }
            public double? Latitude { get; set; }
            public double? Longitude { get; set; }

            /// <summary>
            /// Gets EmployeeGpsData for given pk
            /// </summary>
            /// <param name="dataConnection"></param>
            /// <param name="pk"></param>
            /// <returns></returns>
            public static EmployeeGpsDataReadableIdentifier GetEmployeeGpsData(IDataConnection dataConnection, string pk)
            {
                // Only the columns whose names match this class's properties are filled from the
                // selected row.
                string sql = $@"SELECT EGD.* FROM EmployeeGpsData AS EGD WHERE EGD.Pk = ?1";
                return dataConnection.Query<EmployeeGpsDataReadableIdentifier>(sql, new object[] { pk }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Gets EmployeeGpsData readable identifier
        /// </summary>
        public override string GetReadableIdentifier(IDataConnection connection)
        {
            return GetReadableIdentifier(connection, Pk);
        }

        /// <summary>
        /// Gets EmployeeGpsData readable identifier
        /// </summary>
        public static string GetReadableIdentifier(IDataConnection dataConnection, string pk, ReadableIdentifierType layout=ReadableIdentifierType.CodeAndDescription, string customIdentifierSeparator=null)
        {
            string entityIdentifier = "";
            // The row is read back from the database by Pk, so an entity that is not stored yet
            // yields an empty identifier.
            EmployeeGpsDataReadableIdentifier employeeGpsData = EmployeeGpsDataReadableIdentifier.GetEmployeeGpsData(dataConnection, pk);
            if (employeeGpsData != null)
            {
                // The employee is used as the code and the registration time, formatted as a long
                // date-time, as the description.
                entityIdentifier = Model.ComposeReadableIdentifier(typeof(EmployeeGpsData).Name, employeeGpsData.Employee, DateTimeUtils.FormatDateTime(employeeGpsData.RegistrationDate, DateTimeUtils.DateTimeFormat.LongDateTime),layout, customIdentifierSeparator);
            }
            return entityIdentifier;
        }
        
    }
}
