/*
 * Exposes the ICommonPlatform registered in TinyIoC's current container.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Interfaces;
using TinyIoC;

namespace Dorveren.MobileX.Common
{
    // Access point for cross-platform services
    public class CommonPlatform 
    {
        /// <summary>
        /// Resolved during type initialization, so registration must happen before the first
        /// access.
        /// </summary>
        public static ICommonPlatform Instance = TinyIoCContainer.Current.Resolve<ICommonPlatform>();
    }
}
