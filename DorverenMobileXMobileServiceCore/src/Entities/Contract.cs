/*
 * Maps the Contract table, with Code stored in ContractCode. The constructor sets its
 * code/description list query, and a static method looks up one contract by its code.
 */
using Dorveren.MobileX.Common;
using SQLite;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
	public class Contract : CodeDescriptionEntityBase
	{
        /// <summary>
        /// The unique identity of a Contract
        /// </summary>
        [PrimaryKey]
		[AutoIncrement]
		public override int? Id { get; set; }

        /// <summary>
        /// The Code representing the Contract
        /// </summary>
        [SQLite.Column("ContractCode"), MaxLength(9), Indexed]
		public override string Code { get; set; }

        /// <summary>
        /// The description of the Contract
        /// </summary>
        [MaxLength(30)]
		public override string Description { get; set; }

        public Contract()
        {
            CodeDescriptionQuery = (connection, readableIdentifierType) =>
            {
                // ContractCode is aliased to Code and Description keeps its own name.
                // QueryOrderByPart, given both columns, supplies the ordering text appended after
                // FROM.
                var query = "SELECT COT.ContractCode AS Code, COT.Description"
                  + " FROM Contract AS COT"
                  + QueryOrderByPart(readableIdentifierType, "COT.ContractCode", "COT.Description");

                return connection.Query<CodeDescriptionEntity>(query);
            };
        }
        /// <summary>
        /// Get the contract
        /// </summary>
        public static Contract GetContract(IDataConnection connection, string contractCode)
		{
			Contract retVal = null;

			// Reads every column of the first matching contract, and the result is null when the
			// code matches no row.
			const string selectQuery = "SELECT * FROM Contract WHERE ContractCode = ?1";

			retVal = connection.Query<Contract>(selectQuery, contractCode).FirstOrDefault();

			return retVal;
		}
	}
}
