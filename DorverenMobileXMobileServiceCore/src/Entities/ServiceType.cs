/*
 * Service type entity with an unfiltered lookup, a filtered lookup that can leave out
 * rental-procedure types, and an order procedure stored as text and also exposed as an enum.
 * ProblemAndSolutionRequired, OrderProcedureString and OrderProcedure go through the base class
 * value accessors rather than plain fields.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using SQLite;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class ServiceType : CodeDescriptionEntityBase
    {
        /// <summary>
        /// Passed as filterCode to select every service type whose procedure is not rental; any
        /// other filter code lists all types.
        /// </summary>
        public const string FILTER_CODE_ALL_EXCLUDING_RENTAL_PROCEDURE = "AllExcludingRentalProcedure";

        public enum OrderProcedureType
        {
            /// <summary>
            /// The lowercase member names match the 'rental' literal used in the filtered query.
            /// </summary>
            normal,
            emergency,
            rental
        }

        public ServiceType()
        {
            CodeDescriptionQuery = delegate (IDataConnection connection, ReadableIdentifierType readableIdentifierType)
            {
                var sql = "SELECT Id, ServiceTypeCode AS Code, Description FROM ServiceType"
                    + QueryOrderByPart(readableIdentifierType, "ServiceTypeCode", "Description");

                return connection.Query<CodeDescriptionEntity>(sql);
            };

            FilteredCodeDescriptionQuery = delegate (IDataConnection connection, ReadableIdentifierType readableIdentifierType, string filterCode)
            {
                var sql = "";
                
                if (filterCode == FILTER_CODE_ALL_EXCLUDING_RENTAL_PROCEDURE)
                {
                    // The IS NULL test is needed because in SQL NULL <> 'rental' is not true, so
                    // types without a procedure would otherwise drop out.
                    sql = "SELECT Id, ServiceTypeCode AS Code, Description FROM ServiceType WHERE OrderProcedure <> 'rental' OR OrderProcedure IS NULL";
                }
                else
                {
                    sql = "SELECT Id, ServiceTypeCode AS Code, Description FROM ServiceType";
                }

                return connection.Query<CodeDescriptionEntity>(sql);
            };
        }

        [PrimaryKey]
        [AutoIncrement]
        public override int? Id { get; set; }

        [Column("ServiceTypeCode"), MaxLength(3), Indexed]
        public override string Code { get; set; }

        [MaxLength(30)]
        public override string Description { get; set; }

        [MaxLength(3)]
        public string CoverageTypeCode{ get; set; }

        public bool ProblemAndSolutionRequired
        {
            get { return GetValue<bool>(); }
            set { SetValue<bool>(value); }
        }

        /// <summary>
        /// The Column attribute sits on this string property, so it, not the enum below, is what
        /// the mapper stores in the OrderProcedure column, up to 15 characters.
        /// </summary>
        [Column("OrderProcedure"), MaxLength(15)]
        public string OrderProcedureString
        {
            get { return GetValue<string>("OrderProcedure"); }
            set { SetValue<string>("OrderProcedure", value); }
        }


        /// <summary>
        /// Ignore keeps the mapper from creating a column for the enum; GetEnum and SetEnum supply
        /// its value.
        /// </summary>
        [Ignore]
        public OrderProcedureType OrderProcedure
        {
            get { return GetEnum<OrderProcedureType>(); }
            set { SetEnum<OrderProcedureType>(value); }
        }

        /// <summary>
        /// Returns the first type with the code, or null when none matches.
        /// </summary>
        internal static ServiceType GetServiceType(IDataConnection dataConnection, string serviceTypeCode)
        {
            // Code is filled from the ServiceTypeCode column; the Code alias matches no mapped
            // column and changes nothing.
            var sql = "SELECT *, ServiceTypeCode AS Code FROM ServiceType WHERE ServiceTypeCode = ?1";

            return dataConnection.Query<ServiceType>(sql, serviceTypeCode).FirstOrDefault();
        }
    }

}
