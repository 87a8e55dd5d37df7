namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Links a document to a business object and, optionally, to one of its lines or details.
    /// </summary>
    public interface IDocumentBusinessObject
    {
        string BusinessObjectType { get; set; }

        string BusinessObject { get; set; }

        string BusinessObjectLineReference { get; set; }

        string BusinessObjectDetailReference { get; set; }
    }
}
