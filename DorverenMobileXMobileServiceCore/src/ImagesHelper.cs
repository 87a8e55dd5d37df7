/*
 * Declares an empty class that holds no state or behaviour.
 */
namespace Dorveren.MobileX.MobileService.Core
{
    public class ImagesHelper
    {
    }
}
