/*
 * Declares an empty internal class with no members or behavior.
 */
namespace Dorveren.MobileX.Common
{
    class Delegates
    {
    }
}
