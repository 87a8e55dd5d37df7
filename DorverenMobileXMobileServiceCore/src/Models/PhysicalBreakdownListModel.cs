/*
 * Empty model type with no members or base class of its own.
 */
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class PhysicalBreakdownListModel
    {
    }
}
