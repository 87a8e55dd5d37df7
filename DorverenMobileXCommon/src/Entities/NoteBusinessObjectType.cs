/*
 * Kinds of business object a note can belong to; Unknown is zero, so an unset field reads as
 * Unknown.
 */
namespace Dorveren.MobileX.Common.Entities
{
    public enum NoteBusinessObjectType
    {
        Unknown,
        NotAppl,
        BusinessPartner,
        Contact,
        Activity,
        Opportunity,
        SalesInvoice,
        Reminder,
        Employee,
        Contract,
        RFQNegotiation,
        RFQNegotiationHistory,
        Project,
        Bid,
        ServiceOrderActivity
    }
}
