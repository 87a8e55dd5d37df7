/*
 * Builds the data shown for one visit's menu by adding address text, service order details,
 * several role contacts with display names, a sales representative and the assigned engineers to a
 * visit. Initialize copies a visit and then runs a chain of lookups against the shared
 * CommonAppCore.DataConnection, each keyed by a transient Assignment that carries only the visit's
 * assignment key. A contact role is filled only when its query yields exactly one candidate with a
 * code, and three roles fall back from a serialized item query to an installation group query.
 * GetAddress is a separate static query that returns the address fields as a new instance, or null
 * when nothing matches.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class VisitMenuModel : VisitModel
    {
        /// <summary>
        /// The address and telephone properties are filled by GetAddress, whose SQL aliases
        /// ADR.Name to AddressName so each selected column maps onto a property of the same name.
        /// </summary>
        public string AddressName { get { return GetValue<string>(); } set { SetValue(value); } }
        public string FormattedAddressLine01 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string FormattedAddressLine02 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string FormattedAddressLine03 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string FormattedAddressLine04 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string FormattedAddressLine05 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string FormattedAddressLine06 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string FormattedAddressLine07 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string FormattedAddressLine08 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string FormattedAddressLine09 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string FormattedAddressLine10 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string Telephone { get { return GetValue<string>(); } set { SetValue(value); } }
        public string CountryTelephone { get { return GetValue<string>(); } set { SetValue(value); } }

        public ServiceOrderModel.ServiceOrderInfoModel ServiceOrderInfo { get { return GetValue<ServiceOrderModel.ServiceOrderInfoModel>(); } set { SetNewValue(value); } }
        public Contact SoldToContact { get { return GetValue<Contact>(); } set { SetNewValue(value); } }
        public Contact ShipToContact { get { return GetValue<Contact>(); } set { SetNewValue(value); } }
        public Contact SerializedItemContact { get { return GetValue<Contact>(); } set { SetNewValue(value); } }
        public Contact TechnicalContact { get { return GetValue<Contact>(); } set { SetNewValue(value); } }
        public Contact InUseByContact { get { return GetValue<Contact>(); } set { SetNewValue(value); } }
        public Contact OperatorContact { get { return GetValue<Contact>(); } set { SetNewValue(value); } }
        public Employee SalesRepresentative { get { return GetValue<Employee>(); } set { SetNewValue(value); } }

        public List<VisitEngineersModel> VisitEngineers { get { return GetValue<List<VisitEngineersModel>>(); } set { SetNewValue(value); } }

        /// <summary>
        /// Each display string is the contact's Title and Description joined by a space and
        /// trimmed. It stays unset when no single contact is resolved for that role.
        /// </summary>
        public string SoldToContactTitleAndFullName { get { return GetValue<string>(); } set { SetNewValue(value); }  }
        public string ShipToContactTitleAndFullName { get { return GetValue<string>(); } set { SetNewValue(value); }  }
        public string SerializedItemContactTitleAndFullName { get { return GetValue<string>(); } set { SetNewValue(value); }  }
        public string TechnicalContactTitleAndFullName { get { return GetValue<string>(); } set { SetNewValue(value); }  }
        public string InUseByContactTitleAndFullName { get { return GetValue<string>(); } set { SetNewValue(value); }  }
        public string OperatorContactTitleAndFullName { get { return GetValue<string>(); } set { SetNewValue(value); }  }

        /// <summary>
        /// The order of steps matters. Fill runs first, and ServiceOrderInfo must be loaded before
        /// the sold-to contact and sales representative lookups because both read codes from it.
        /// </summary>
        public void Initialize(VisitModel visit)
        {
            Fill(visit);
            // Only Pk is set on this Assignment, so every lookup below that receives it can rely
            // on nothing but the assignment key.
            var assignment = new Assignment { Pk = visit.AssignmentPk };
            ServiceOrderInfo = Dorveren.MobileX.MobileService.Core.Models.ServiceOrderModel.ServiceOrderInfoModel.GetServiceOrderInfo(assignment);

            SoldToContact = Contact.GetContact(CommonAppCore.DataConnection, ServiceOrderInfo.SoldToContact);
            if (SoldToContact != null)
            {
                // For example, Title "Mr" and Description "Example" give "Mr Example". A null or
                // empty Title concatenates as empty, and Trim removes the leading space that is
                // left, giving "Example".
                SoldToContactTitleAndFullName = (SoldToContact.Title + " " + SoldToContact.Description).Trim();
            }

            var visitShipToContacts = Contact.GetVisitShipToContacts(CommonAppCore.DataConnection,assignment);
            
            // Exactly one ship-to row with a code resolves to a contact. Zero rows, or a single
            // row without a code, leave both ship-to properties unset.
            if (visitShipToContacts.Count == 1 && !string.IsNullOrEmpty(visitShipToContacts[0].Code))
            {
                ShipToContact = Contact.GetContact(CommonAppCore.DataConnection, visitShipToContacts[0].Code);
                if (ShipToContact != null)
                {
                    ShipToContactTitleAndFullName = (ShipToContact.Title + " " + ShipToContact.Description).Trim();
                }
            }
            else if (visitShipToContacts.Count > 1)
            {
                // When there are several ship-to contacts, none is picked. ShipToContact stays
                // null and only the display text is set, to this label.
                ShipToContactTitleAndFullName = Labels["MulitpleSeeActivityInfo"].LabelText;
            }

            var visitSerializedItemSoldToContact = Contact.GetVisitSerializedItemSoldToContact(CommonAppCore.DataConnection, assignment);

            // The fallback runs when the serialized item query returns no rows or its first row
            // has no code. The installation group result then replaces the list entirely, and the
            // single-row check below applies to whichever list remains. If the first query returns
            // two rows with codes, no fallback runs, the count check fails, and the contact stays
            // unset.
            if (visitSerializedItemSoldToContact.Count == 0 || string.IsNullOrEmpty(visitSerializedItemSoldToContact[0].Code))
            {
                visitSerializedItemSoldToContact = Contact.GetVisitInstallationGroupSoldToContact(CommonAppCore.DataConnection, assignment);
            }

            if (visitSerializedItemSoldToContact.Count == 1 && !string.IsNullOrEmpty(visitSerializedItemSoldToContact[0].Code))
            {
                SerializedItemContact = Contact.GetContact(CommonAppCore.DataConnection, visitSerializedItemSoldToContact[0].Code);
                if (SerializedItemContact != null)
                {
                    SerializedItemContactTitleAndFullName = (SerializedItemContact.Title + " " + SerializedItemContact.Description).Trim();
                }
            }

            // Unlike the sold-to, in-use-by and operator roles, the technical contact has no
            // installation group fallback, so it is set only from the serialized item query.
            var visitSerializedItemTechnicalContact = Contact.GetVisitSerializedItemTechnicalContact(CommonAppCore.DataConnection, assignment);

            if (visitSerializedItemTechnicalContact.Count == 1 && !string.IsNullOrEmpty(visitSerializedItemTechnicalContact[0].Code))
            {
                TechnicalContact = Contact.GetContact(CommonAppCore.DataConnection, visitSerializedItemTechnicalContact[0].Code);
                if (TechnicalContact != null)
                {
                    TechnicalContactTitleAndFullName = (TechnicalContact.Title + " " + TechnicalContact.Description).Trim();
                }
            }

            var visitSerializedItemInUseByContact = Contact.GetVisitSerializedItemInUseByContact(CommonAppCore.DataConnection, assignment);

            // This uses the same fallback rule as the serialized item sold-to contact: an empty
            // result or a first row without a code switches to the installation group query.
            if (visitSerializedItemInUseByContact.Count == 0 || string.IsNullOrEmpty(visitSerializedItemInUseByContact[0].Code))
            {
                visitSerializedItemInUseByContact = Contact.GetVisitInstallationGroupInUseByContact(CommonAppCore.DataConnection, assignment);
            }

            if (visitSerializedItemInUseByContact.Count == 1 && !string.IsNullOrEmpty(visitSerializedItemInUseByContact[0].Code))
            {
                InUseByContact = Contact.GetContact(CommonAppCore.DataConnection, visitSerializedItemInUseByContact[0].Code);
                if (InUseByContact != null)
                {
                    InUseByContactTitleAndFullName = (InUseByContact.Title + " " + InUseByContact.Description).Trim();
                }
            }

            var visitSerializedItemOperatorContact = Contact.GetVisitSerializedItemOperatorContact(CommonAppCore.DataConnection, assignment);

            // This follows the same two-stage pattern for the operator role. The installation
            // group query is consulted only when the serialized item query gives nothing usable.
            if (visitSerializedItemOperatorContact.Count == 0 || string.IsNullOrEmpty(visitSerializedItemOperatorContact[0].Code))
            {
                visitSerializedItemOperatorContact = Contact.GetVisitInstallationGroupOperatorContact(CommonAppCore.DataConnection, assignment);
            }

            if (visitSerializedItemOperatorContact.Count == 1 && !string.IsNullOrEmpty(visitSerializedItemOperatorContact[0].Code))
            {
                OperatorContact = Contact.GetContact(CommonAppCore.DataConnection, visitSerializedItemOperatorContact[0].Code);
                if (OperatorContact != null)
                {
                    OperatorContactTitleAndFullName = (OperatorContact.Title + " " + OperatorContact.Description).Trim();
                }
            }

            // The sales representative is found by the employee code held in the service order
            // info loaded above.
            SalesRepresentative = Employee.FindEmployeeByCode(CommonAppCore.DataConnection, ServiceOrderInfo.SalesRepresentative);

            // Engineers are loaded by the same assignment key as the contacts.
            VisitEngineers = VisitEngineersModel.GetVisitServiceEngineers(assignment);
            
            // The status result is built from the activity states of the visit passed in.
            VisitStatusResult = new VisitStatusResult(visit.ActivityStates);
        }

        /// <summary>
        /// This returns an instance holding only the address and telephone fields. Initialize is
        /// not run on it, so the contacts and service order properties stay unset.
        /// </summary>
        public static VisitMenuModel GetAddress(string addressCode)
        {
            var sql =
                "SELECT ADR.Name AS AddressName, ADR.FormattedAddressLine01, ADR.FormattedAddressLine02, ADR.FormattedAddressLine03, ADR.FormattedAddressLine04, " +
                "ADR.FormattedAddressLine05, ADR.FormattedAddressLine06, ADR.FormattedAddressLine07, ADR.FormattedAddressLine08, ADR.FormattedAddressLine09, " +
                "ADR.FormattedAddressLine10, ADR.Telephone, ADR.CountryTelephone " +
                "FROM Address AS ADR WHERE AddressCode = ?";

            // The address code is passed as a bound parameter for the ? placeholder rather than
            // being concatenated into the SQL.
            var visitAddress = CommonAppCore.DataConnection.Query<VisitMenuModel>(sql, addressCode);

            // When several rows match, only the first is returned, and the query sets no order.
            // When none match, the method returns null, so callers must check for it.
            if (visitAddress.Count > 0)
            {
                return visitAddress[0];
            }

            return null;
        }
    }
}
