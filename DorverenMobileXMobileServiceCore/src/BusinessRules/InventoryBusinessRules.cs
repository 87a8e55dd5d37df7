/*
 * Quantity sums for an inventory model, with each missing value counted as zero. The backend
 * figures build on one another: on-order, then plus local cumulative, then plus ordered, then plus
 * to-order.
 */
using System.Collections.Generic;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
   public static class InventoryBusinessRules
   {
      /// <summary>
      /// Example: to-order 1, ordered 3, local cumulative 2 gives 6, whatever the on-order value.
      /// </summary>
      public static double CalculateLocalQuantityValue(IValidatableInventoryModel inventory)
      {
         return inventory.ToOrderQuantityValue.GetValueOrDefault() + inventory.OrderedQuantityValue.GetValueOrDefault() + inventory.LocalCumulativeQuantityValue.GetValueOrDefault();
      }

      public static double CalculateBackendQuantityValue(IValidatableInventoryModel inventory)
      {
         return inventory.OnOrderQuantityValue.GetValueOrDefault();
      }

      public static double CalculatePossibleBackendQuantityValue(IValidatableInventoryModel inventory)
      {
         return CalculateBackendQuantityValue(inventory) + inventory.LocalCumulativeQuantityValue.GetValueOrDefault();
      }

      public static double CalculateTotalOrderedQuantityValue(IValidatableInventoryModel inventory)
      {
         return CalculatePossibleBackendQuantityValue(inventory) + inventory.OrderedQuantityValue.GetValueOrDefault();
      }

      /// <summary>
      /// Example: on-order 5, local cumulative 2, ordered 3, to-order 1 give 5, 7, 10 and 11 along
      /// the chain.
      /// </summary>
      public static double CalculateFuturePossibleBackendQuantityValue(IValidatableInventoryModel inventory)
      {
         return CalculateTotalOrderedQuantityValue(inventory) + inventory.ToOrderQuantityValue.GetValueOrDefault();
      }
   }
}
