using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common.Models
{
    /// <summary>
    /// A plain profile and environment code pair implementing IProfileEnvironmentKey.
    /// </summary>
    public class ProfileEnvironmentKeyModel : IProfileEnvironmentKey
    {
        public string ProfileCode { get; set; }
        public string EnvironmentCode { get; set; }
    }
}
