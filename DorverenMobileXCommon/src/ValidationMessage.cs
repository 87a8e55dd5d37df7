/*
 * Publishes a ShowMessage event for the entity through the shared EventBus, but only after a write
 * was rejected as invalid and an entity was supplied.
 */
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using static Dorveren.MobileX.Common.Lib.CommonAppCore;

namespace Dorveren.MobileX.Common
{
    public class ValidationMessage
    {

        public static void Show(object sender, WriteResult writeResult, INotifyValidationErrorInfo entity = null)
        {
            // Successful writes, other failure states and calls without an entity publish nothing.
            if (writeResult.IsSuccessful == false && writeResult.WriteState == Common.WriteState.NotValid && entity != null)
            {
                EventBus.Publish<ShowMessage>(new ShowMessage(sender, entity));
            }
        }
    }
}
