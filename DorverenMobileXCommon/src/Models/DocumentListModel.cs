/*
 * An empty model type that derives from Model and adds no members.
 */
namespace Dorveren.MobileX.Common.Models
{
    using Dorveren.MobileX.Common.Entities;

    public class DocumentListModel : Model
    {

    }
}
