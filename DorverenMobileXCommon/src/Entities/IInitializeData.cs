/*
 * Initialization inputs plus a post-processor delegate that receives this same object and returns
 * a bool.
 */
using System;

namespace Dorveren.MobileX.Common.Entities
{
    public interface IInitializeData
    {
        string BdeName { get; set; }
        
        string ServiceEngineerId { get; set; }

        Func<IInitializeData, bool> InitializePostProcessor { get; set; }
    }
}
