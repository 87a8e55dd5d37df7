/*
 * Pairs a profile code with an environment code to form a key.
 */
namespace Dorveren.MobileX.Common.Entities
{
    public interface IProfileEnvironmentKey
    {
        string ProfileCode { get; set; }

        string EnvironmentCode { get; set; }
    }
}
