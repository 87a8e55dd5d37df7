using System;
using Dorveren.MobileX.Common.Lib;

namespace TinyMessenger
{
    /// <summary>
    /// Subscribes the delivery action to CommonAppCore.EventBus without the bus keeping the
    /// subscriber alive: the bus holds the action weakly and this object holds it, so delivery lasts
    /// as long as the subscriber keeps this object. Dispose ends the subscription at once.
    /// </summary>
    public class WeakSubscription<TMessage> : IDisposable where TMessage : class, ITinyMessage
    {
        private readonly Action<TMessage> _deliveryAction;
        private TinyMessageSubscriptionToken _token;

        public WeakSubscription(Action<TMessage> deliveryAction)
        {
            _deliveryAction = deliveryAction;
            _token = CommonAppCore.EventBus.Subscribe(_deliveryAction, false);
        }

        public void Dispose()
        {
            _token?.Dispose();
            _token = null;
        }
    }
}
