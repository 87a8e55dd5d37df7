using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// No members of its own but the Id; everything else comes from Entity.
    /// </summary>
    public class Parameter : Dorveren.MobileX.Common.Entity
    {
        public override int? Id { get; set; }
    }
}
