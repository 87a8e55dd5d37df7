/*
 * Internal contract, since no access modifier is given, that supplies a list of PreLoginLabel.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common
{
    interface IPreLoginLabels
    {
        List<PreLoginLabel> GetLabels();
    }
}
