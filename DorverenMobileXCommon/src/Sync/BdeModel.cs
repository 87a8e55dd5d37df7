/*
 * A concrete subclass of AbstractBDEModel that adds no members of its own.
 */
namespace Dorveren.MobileX.Common.Sync
{
    using Dorveren.LN.WebClient.Bde;

    public class BdeModel : AbstractBDEModel
    {
    }
}
