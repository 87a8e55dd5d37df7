/*
 * Declares an empty business rules class with no members.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    public class SerialHistoryBusinessRules
    {
    }
}
