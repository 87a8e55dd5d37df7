/*
 * Tells whether a service order has at least one other-cost line that is estimated and of travel
 * type 'time', by running one lookup against the OtherCost table through the connection the caller
 * passes in.
 */
namespace Dorveren.MobileX.MobileService.Core.Models
{
    using Dorveren.MobileX.Common;
    using Dorveren.MobileX.MobileService.Core.Entities;
    using System.Linq;
    using System;

    public class ActivityTravelTimeModel : Model
    {
        /// <summary>
        /// Checks if order has any activity with estimated travel time cost
        /// </summary>
        public static Boolean HasOrderAnyEstimatedTravelTime(IDataConnection dataConnection, String serviceOrderCode)
        {
            var hasEstimatedTravelTime = false;
            var sql = @"SELECT OtherCostLineNumber FROM OtherCost AS OTC WHERE OTC.ServiceOrderCode = ?1 AND OTC.IsEstimated = 1 AND OTC.OtherCostTravelType = 'time'";
            // Only whether a first row exists matters. FirstOrDefault gives no row when nothing
            // matches, so the flag keeps its false starting value. An order with no OtherCost rows
            // at all therefore returns false.
            if (dataConnection.Query<OtherCost>(sql, serviceOrderCode).FirstOrDefault() != null)
            {
                hasEstimatedTravelTime = true;
            }
            return hasEstimatedTravelTime;
        }
    }
}
