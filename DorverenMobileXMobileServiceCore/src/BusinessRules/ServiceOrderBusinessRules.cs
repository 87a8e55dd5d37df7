/*
 * Chooses a default currency for a business partner. With no partner given it uses the local
 * currency. Otherwise it tries the invoice-to currency for the service department, then the
 * invoice-to currency with an empty department code, and finally the local currency.
 */
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common.Lib;
using System.Linq;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    public class ServiceOrderBusinessRules
    {
        public static string GetDefaultCurrency(string businessPartnerCode = null)
        {
            if (string.IsNullOrEmpty(businessPartnerCode))
            {
                return AppCore.CompanyPreferences.LocalCurrency;
            }

            var sql = @"SELECT ITB.* FROM InvoiceToBusinessPartner AS ITB WHERE BusinessPartnerCode = ?1 AND DepartmentCode = ?2";

            var invoice = CommonAppCore.DataConnection.Query<InvoiceToBusinessPartner>(sql, businessPartnerCode, AppCore.CompanyPreferences.ServiceDepartment).FirstOrDefault();

            if (invoice != null)
            {
                return invoice.CurrencyCode;
            }

            // A row with an empty DepartmentCode serves as the partner's fallback when no row
            // exists for the service department. Only the first match of each query is used.
            sql = @"SELECT ITB.* FROM InvoiceToBusinessPartner AS ITB WHERE BusinessPartnerCode = ?1 AND DepartmentCode = ''";

            invoice = CommonAppCore.DataConnection.Query<InvoiceToBusinessPartner>(sql, businessPartnerCode).FirstOrDefault();

            if (invoice != null)
            {
                return invoice.CurrencyCode;
            }

            return AppCore.CompanyPreferences.LocalCurrency;
        }
    }
}
