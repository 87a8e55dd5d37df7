/*
 * Inherits InstallationGroup unchanged, adding only a parameterless constructor that calls the
 * base one.
 */
using Dorveren.MobileX.MobileService.Core.Entities;


namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class InstallationGroupModel : InstallationGroup
    {
        public InstallationGroupModel() : base()
        {

        }
    }
}
