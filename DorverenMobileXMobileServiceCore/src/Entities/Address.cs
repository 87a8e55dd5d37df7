/*
 * Maps an address row to the SQLite Address table and offers static lookups over that table.
 * Methods that take an IDataConnection query through it. GetAddressesOrderedByName and
 * GetFormattedAddressLines go through the shared CommonAppCore.DataConnection instead, which must
 * be ready before they are called. AddressCode is indexed but not unique, so single-address
 * lookups take the first matching row. GetAddressFieldNotExistsSql builds a SQL condition that
 * other queries use to find codes with no Address row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using SQLite;
using Dorveren.MobileX.MobileService.Core.BusinessRules;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class Address : Entity
    {
        /// <summary>
        /// The row id is assigned by SQLite on insert, while the lookups in this class go by
        /// AddressCode instead.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        /// <summary>
        /// Indexed for the lookups by code below. The index is not unique, so the table can hold
        /// several rows with the same code.
        /// </summary>
        [MaxLength(9), Indexed]
        public string AddressCode { get; set; }

        [MaxLength(35)]
        public string Name { get; set; }

        [MaxLength(30)]
        public string Street { get; set; }

        [MaxLength(10)]
        public string HouseNumber { get; set; }

        [MaxLength(10)]
        public string PoBoxNumber { get; set; }

        [MaxLength(10)]
        public string PostalCode { get; set; }

        [MaxLength(32)]
        public string Telephone { get; set; }

        [MaxLength(6)]
        public string CountryTelephone { get; set; }

        [MaxLength(32)]
        public string Fax { get; set; }

        [MaxLength(8)]
        public string City { get; set; }

        [MaxLength(30)]
        public string CityDescription { get; set; }

        [MaxLength(3)]
        public string Country { get; set; }

        [MaxLength(30)]
        public string CountryDescription { get; set; }

        [MaxLength(3)]
        public string StateProvince { get; set; }

        [MaxLength(30)]
        public string StateProvinceDescription { get; set; }

        [MaxLength(3)]
        public string TimeZone { get; set; }

        /// <summary>
        /// Plain doubles, so a row with no stored position reads back as 0, 0 rather than as
        /// missing.
        /// </summary>
        public double GpsLatitude { get; set; }
        public double GpsLongitude { get; set; }

        /// <summary>
        /// GetFormattedAddressLines passes these ten lines in order, after Name, to
        /// AddressBusinessRules.CompleteFormattedAddressLine.
        /// </summary>
        [MaxLength(60)]
        public string FormattedAddressLine01 { get; set; }
        [MaxLength(60)]
        public string FormattedAddressLine02 { get; set; }
        [MaxLength(60)]
        public string FormattedAddressLine03 { get; set; }
        [MaxLength(60)]
        public string FormattedAddressLine04 { get; set; }
        [MaxLength(60)]
        public string FormattedAddressLine05 { get; set; }
        [MaxLength(60)]
        public string FormattedAddressLine06 { get; set; }
        [MaxLength(60)]
        public string FormattedAddressLine07 { get; set; }
        [MaxLength(60)]
        public string FormattedAddressLine08 { get; set; }
        [MaxLength(60)]
        public string FormattedAddressLine09 { get; set; }
        [MaxLength(60)]
        public string FormattedAddressLine10 { get; set; }

        // The full concatenated address.
        [MaxLength(100)]
        public string FullAddress { get; set; }

        /// <summary>
        /// Returns each distinct address code in the table, sorted by the default string comparer.
        /// An empty table gives an empty set.
        /// </summary>
        public static SortedSet<string> GetAllAddressCodes(IDataConnection connection)
        {
            var returnSet = new SortedSet<string>();

            // Assemble local addresses.
            foreach (var address in GetLocalAddressCodes(connection))
            {
                // A code shared by several rows is added to the set only once.
                if (!returnSet.Contains(address.AddressCode))
                {
                    returnSet.Add(address.AddressCode);
                }
            }

            return returnSet;
        }

        /// <summary>
        /// Only the AddressCode column is selected, so the other properties of the returned objects
        /// keep their default values and hold no row data.
        /// </summary>
        private static List<Address> GetLocalAddressCodes(IDataConnection connection)
        {
            string query = $"SELECT AddressCode FROM Address";

            return connection.Query<Address>(query);
        }

        /// <summary>
        /// Returns all addresses ordered by Name, read through the shared connection rather than a
        /// passed one.
        /// </summary>
        public static List<Address> GetAddressesOrderedByName()
        {
            string query = $"SELECT * FROM Address ORDER BY Name";
            return CommonAppCore.DataConnection.Query<Address>(query);
        }

        /// <summary>
        /// Looks up the first row with the given code and returns its name and ten formatted lines
        /// as combined by AddressBusinessRules.CompleteFormattedAddressLine. Returns null when no
        /// row has that code.
        /// </summary>
        public static string GetFormattedAddressLines(string addressCode)
        {
            string formattedAddress = null;

            // ?1 is a SQLite numbered parameter bound to addressCode, so the code is not spliced
            // into the SQL text.
            string query = $"SELECT * FROM Address WHERE [AddressCode] = ?1";
            // The query has no ORDER BY, so when codes are duplicated, SQLite decides which
            // matching row comes first.
            Address address = CommonAppCore.DataConnection.Query<Entities.Address>(query, addressCode).FirstOrDefault();
            if (address != null)
            {
                formattedAddress = AddressBusinessRules.CompleteFormattedAddressLine(
                    address.Name,
                    address.FormattedAddressLine01,
                    address.FormattedAddressLine02,
                    address.FormattedAddressLine03,
                    address.FormattedAddressLine04,
                    address.FormattedAddressLine05,
                    address.FormattedAddressLine06,
                    address.FormattedAddressLine07,
                    address.FormattedAddressLine08,
                    address.FormattedAddressLine09,
                    address.FormattedAddressLine10
                );
            }

            return formattedAddress;
        }

        /// <summary>
        /// Returns the first row with the given code through the passed connection, or null when
        /// there is none.
        /// </summary>
        public static Address Read(IDataConnection connection, string addressCode)
        {
            var query = string.Format("SELECT * FROM Address " +
                                      $" WHERE AddressCode = ?1 LIMIT 1");

            return connection.Query<Address>(query, addressCode).FirstOrDefault();
        }

        /// <summary>
        /// Builds a condition that is true when the given column holds a non-empty code with no
        /// matching Address row. For example, field T.SoldTo yields " (T.SoldTo IS NOT NULL AND
        /// T.SoldTo &lt;&gt; '' AND NOT EXISTS (SELECT ADR.Id FROM Address AS ADR WHERE
        /// ADR.AddressCode = T.SoldTo))". The argument goes into the SQL text as is, so it must be
        /// a column expression, not a value. The leading space lets the fragment follow WHERE or
        /// AND directly.
        /// </summary>
        public static string GetAddressFieldNotExistsSql(string field)
        {
            return $" ({field} IS NOT NULL AND {field} <> '' AND NOT EXISTS (SELECT ADR.Id FROM Address AS ADR WHERE ADR.AddressCode = {field}))";
        }

        private class ServiceOrderObjectReferencesQueryResult : Model
        {
            public string SoldToAddress { get; set; }

            public string InvoiceToAddress { get; set; }

            public string ServiceOrderLocationAddressCode { get; set; }
            public string ActivityLocationAddressCode { get; set; }

            public string DepartmentAddressCode { get; set; }

            public string SoldToBusinessPartnerAddressCode { get; set; }

            public string InvoiceToBusinessPartnerAddressCode { get; set; }

            public string OrderedMaterialShipFromAddressCode { get; set; }

            public string OrderedMaterialShipToAddressCode { get; set; }
        }

        private class InstallationGroupObjectReferencesQueryResult : Model
        {
            public string LocationAddress { get; set; }
        }

        private class SerializedItemObjectReferencesQueryResult : Model
        {
            public string LocationAddressCode { get; set; }
        }
    }
}
