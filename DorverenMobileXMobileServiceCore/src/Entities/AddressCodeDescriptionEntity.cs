/*
 * Supplies code/description lookup rows for addresses read from the local SQLite Address table.
 * The constructor installs two delegates on the base class. The unfiltered delegate reads every
 * address, merges each row's name and ten formatted lines into one full-address string, and wraps
 * the result in a CodeDescriptionEntity. The filtered delegate returns nothing. The class is also
 * the row type the query maps into, so its properties mirror Address columns.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using SQLite;
using System.Collections.Generic;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class AddressCodeDescriptionEntity : Dorveren.MobileX.Common.CodeDescriptionEntityBase
    {
        public AddressCodeDescriptionEntity()
        {
            // Rows come back as instances of this class with only the selected columns filled;
            // Street, City, the GPS values and the other properties stay at their defaults.
            CodeDescriptionQuery = (connection, readableIdentifierType) =>
            {
                // The clause from QueryOrderByPart, built from ReadableIdentifierType.Code and the
                // code and name columns, is appended directly after the table alias.
                var query = $@"SELECT ADR.AddressCode, ADR.Name, FormattedAddressLine01, FormattedAddressLine02, FormattedAddressLine03, FormattedAddressLine04, FormattedAddressLine05, FormattedAddressLine06, FormattedAddressLine07, FormattedAddressLine08, FormattedAddressLine09, FormattedAddressLine10 FROM Address AS ADR{QueryOrderByPart(ReadableIdentifierType.Code, "ADR.AddressCode", "ADR.Name")}";
                var results = connection.Query<AddressCodeDescriptionEntity>(query);

                var codeDescriptionResults = new List<CodeDescriptionEntity>();
                foreach (var result in results)
                {
                	var fullAddress = AddressBusinessRules.CompleteFormattedAddressLine(
						result.Name,
						result.FormattedAddressLine01,
						result.FormattedAddressLine02,
						result.FormattedAddressLine03,
						result.FormattedAddressLine04,
						result.FormattedAddressLine05,
						result.FormattedAddressLine06,
						result.FormattedAddressLine07,
						result.FormattedAddressLine08,
						result.FormattedAddressLine09,
						result.FormattedAddressLine10,
						null
						);

                    // Code2 joins code, name and full address with single spaces, e.g. code A100,
                    // name Depot and address Main St 5 give "A100 Depot Main St 5"; a null part
                    // formats as empty, leaving a double space.
                    codeDescriptionResults.Add(new CodeDescriptionEntity
                    {
                        Code = result.AddressCode,
                        Description = result.Name,
                        Description2 = fullAddress,
                        Code2 = string.Format("{0} {1} {2}", result.AddressCode,result.Name,fullAddress)
                    });
                }
                return codeDescriptionResults;
            };
            // Filtered lookups yield an empty list whatever filterCode is passed.
            FilteredCodeDescriptionQuery = (connection, readableIdentifierType, filterCode) =>
            {
                return new List<CodeDescriptionEntity>();
            };
        }

        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        /// <summary>
        /// AddressCode is indexed but not unique, so duplicate codes produce duplicate lookup rows.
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

        public double GpsLatitude { get; set; }

        public double GpsLongitude { get; set; }

        /// <summary>
        /// Only these ten lines feed the lookup's full address; the FullAddress column is neither
        /// selected nor set by it.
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

        [MaxLength(100)]
        public string FullAddress { get; set; }
    }
}
