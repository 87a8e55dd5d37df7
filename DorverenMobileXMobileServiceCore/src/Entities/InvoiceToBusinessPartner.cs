/*
 * Lists business partners that can be invoiced, stored with an auto-increment Id, partner code,
 * department and currency; its lookup query draws partner names from the BusinessPartner table.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    public class InvoiceToBusinessPartner : CodeDescriptionEntityBase
    {
        #region Base Properties

        [PrimaryKey, AutoIncrement]
        public override int? Id { get; set; }

        [MaxLength(9), Indexed]
        public string BusinessPartnerCode { get; set; }

        [MaxLength(10)]
        public string DepartmentCode { get; set; }
        
        /// <summary>
        /// Code and Description are not columns of this table; the lookup query fills them through
        /// its Code and Description aliases.
        /// </summary>
        [MaxLength(9), Ignore]
        public override string Code { get; set; }
        [MaxLength(35), Ignore]
        public override string Description { get; set; }

        [MaxLength(3)]
        public string CurrencyCode { get; set; }

        #endregion

        #region Base Commands

        public InvoiceToBusinessPartner() : base()
        {
            CodeDescriptionQuery = (connection, readableIdentifierType) =>
            {
                // The inner join lists only partner codes found in both tables, and a code present
                // in several InvoiceToBusinessPartner rows appears once per row.
                string query = " SELECT BSP.BusinessPartnerCode AS Code, BSP.Name AS Description" +
                               " FROM BusinessPartner AS BSP JOIN InvoiceToBusinessPartner AS ITB ON ITB.BusinessPartnerCode = BSP.BusinessPartnerCode" +
                               QueryOrderByPart(readableIdentifierType, "BSP.BusinessPartnerCode", "BSP.Name");
                return connection.Query<CodeDescriptionEntity>(query);
            };
        }

        #endregion
    }
}
