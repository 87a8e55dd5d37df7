using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// No members of its own; everything comes from Entity.
    /// </summary>
    public class Parameter : Dorveren.MobileX.Common.Entity
    {
    }
}
