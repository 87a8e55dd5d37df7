// Stand-in for the TinyMessenger message hub, which no package registry serves here. Written from
// its callers and from the interfaces in DorverenMobileXCommon/src/TinyMessenger (ITinyMessage, ITinyMessageProxy,
// ITinyMessageSubscription, ITinyMessengerHub): a message goes to every subscriber of its type whose
// filter lets it through, through the subscription's proxy; a subscription holds its delivery action
// strongly or weakly; PublishAsync delivers on the thread pool; disposing the token unsubscribes.
// Compiled into DorverenMobileXCommon.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TinyMessenger
{
    /// <summary>
    /// Base class for messages: carries the sender.
    /// </summary>
    public abstract class TinyMessageBase : ITinyMessage
    {
        protected TinyMessageBase(object sender)
        {
            Sender = sender;
        }

        public object Sender { get; private set; }
    }

    /// <summary>
    /// A message that carries one value of type TContent.
    /// </summary>
    public class GenericTinyMessage<TContent> : TinyMessageBase
    {
        public GenericTinyMessage(object sender, TContent content) : base(sender)
        {
            Content = content;
        }

        public TContent Content { get; protected set; }
    }

    /// <summary>
    /// Returned by Subscribe; disposing it ends the subscription.
    /// </summary>
    public sealed class TinyMessageSubscriptionToken : IDisposable
    {
        /// <summary>
        /// Through this delegate the token holds the hub strongly and keeps it alive, while
        /// TinyMessenger's token holds only a weak reference to the hub.
        /// </summary>
        private Action<TinyMessageSubscriptionToken> _unsubscribe;

        internal TinyMessageSubscriptionToken(Action<TinyMessageSubscriptionToken> unsubscribe, Type messageType)
        {
            _unsubscribe = unsubscribe;
            MessageType = messageType;
        }

        public Type MessageType { get; private set; }

        public void Dispose()
        {
            var unsubscribe = System.Threading.Interlocked.Exchange(ref _unsubscribe, null);
            unsubscribe?.Invoke(this);
        }
    }

    public sealed class TinyMessengerHub : ITinyMessengerHub
    {
        private readonly object _lock = new object();
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, null, true, DefaultProxy.Instance);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, ITinyMessageProxy proxy) where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, null, true, proxy);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, bool useStrongReferences) where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, null, useStrongReferences, DefaultProxy.Instance);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, bool useStrongReferences, ITinyMessageProxy proxy) where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, null, useStrongReferences, proxy);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter) where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, messageFilter, true, DefaultProxy.Instance);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter, ITinyMessageProxy proxy) where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, messageFilter, true, proxy);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter, bool useStrongReferences) where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, messageFilter, useStrongReferences, DefaultProxy.Instance);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter, bool useStrongReferences, ITinyMessageProxy proxy) where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, messageFilter, useStrongReferences, proxy);
        }

        public void Unsubscribe<TMessage>(TinyMessageSubscriptionToken subscriptionToken) where TMessage : class, ITinyMessage
        {
            RemoveSubscription(subscriptionToken);
        }

        public void Publish<TMessage>(TMessage message) where TMessage : class, ITinyMessage
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            List<Subscription> subscriptions;
            lock (_lock)
            {
                _subscriptions.RemoveAll(x => !x.IsAlive);
                subscriptions = new List<Subscription>(_subscriptions);
            }

            foreach (var subscription in subscriptions)
            {
                if (subscription.ShouldAttemptDelivery(message))
                {
                    // An exception thrown by a delivery action leaves Publish and skips the
                    // remaining subscribers, while TinyMessenger catches delivery errors and goes
                    // on with the next subscriber.
                    subscription.Proxy.Deliver(message, subscription);
                }
            }
        }

        public void PublishAsync<TMessage>(TMessage message) where TMessage : class, ITinyMessage
        {
            PublishAsync(message, null);
        }

        public void PublishAsync<TMessage>(TMessage message, AsyncCallback callback) where TMessage : class, ITinyMessage
        {
            var task = Task.Run(() => Publish(message));
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
        }

        private TinyMessageSubscriptionToken AddSubscription<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter, bool useStrongReferences, ITinyMessageProxy proxy)
            where TMessage : class, ITinyMessage
        {
            // A null messageFilter is accepted here and lets every message through, while
            // TinyMessenger throws ArgumentNullException for it.
            if (deliveryAction == null)
                throw new ArgumentNullException(nameof(deliveryAction));
            if (proxy == null)
                throw new ArgumentNullException(nameof(proxy));

            var token = new TinyMessageSubscriptionToken(RemoveSubscription, typeof(TMessage));
            var subscription = new Subscription<TMessage>(token, proxy, deliveryAction, messageFilter, useStrongReferences);
            lock (_lock)
            {
                _subscriptions.Add(subscription);
            }
            return token;
        }

        private void RemoveSubscription(TinyMessageSubscriptionToken subscriptionToken)
        {
            lock (_lock)
            {
                _subscriptions.RemoveAll(x => x.SubscriptionToken == subscriptionToken);
            }
        }

        private abstract class Subscription : ITinyMessageSubscription
        {
            protected Subscription(TinyMessageSubscriptionToken token, ITinyMessageProxy proxy)
            {
                SubscriptionToken = token;
                Proxy = proxy;
            }

            public TinyMessageSubscriptionToken SubscriptionToken { get; private set; }
            public ITinyMessageProxy Proxy { get; private set; }
            public abstract bool IsAlive { get; }
            public abstract bool ShouldAttemptDelivery(ITinyMessage message);
            public abstract void Deliver(ITinyMessage message);
        }

        /// <summary>
        /// With strong references the hub keeps the delivery action (and what it captures) alive;
        /// with weak ones the subscription ends once nothing else holds the action.
        /// </summary>
        private sealed class Subscription<TMessage> : Subscription where TMessage : class, ITinyMessage
        {
            private readonly Action<TMessage> _deliveryAction;
            private readonly Func<TMessage, bool> _messageFilter;
            private readonly WeakReference<Action<TMessage>> _weakDeliveryAction;
            private readonly WeakReference<Func<TMessage, bool>> _weakMessageFilter;
            private readonly bool _hasFilter;

            public Subscription(TinyMessageSubscriptionToken token, ITinyMessageProxy proxy, Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter, bool useStrongReferences)
                : base(token, proxy)
            {
                _hasFilter = messageFilter != null;
                if (useStrongReferences)
                {
                    _deliveryAction = deliveryAction;
                    _messageFilter = messageFilter;
                }
                else
                {
                    _weakDeliveryAction = new WeakReference<Action<TMessage>>(deliveryAction);
                    if (_hasFilter)
                        _weakMessageFilter = new WeakReference<Func<TMessage, bool>>(messageFilter);
                }
            }

            public override bool IsAlive
            {
                get { return GetDeliveryAction() != null && (!_hasFilter || GetMessageFilter() != null); }
            }

            public override bool ShouldAttemptDelivery(ITinyMessage message)
            {
                var typedMessage = message as TMessage;
                if (typedMessage == null || !IsAlive)
                    return false;

                var filter = GetMessageFilter();
                return filter == null || filter(typedMessage);
            }

            public override void Deliver(ITinyMessage message)
            {
                var typedMessage = message as TMessage;
                var deliveryAction = GetDeliveryAction();
                if (typedMessage != null && deliveryAction != null)
                    deliveryAction(typedMessage);
            }

            private Action<TMessage> GetDeliveryAction()
            {
                if (_weakDeliveryAction == null)
                    return _deliveryAction;
                Action<TMessage> action;
                return _weakDeliveryAction.TryGetTarget(out action) ? action : null;
            }

            private Func<TMessage, bool> GetMessageFilter()
            {
                if (_weakMessageFilter == null)
                    return _messageFilter;
                Func<TMessage, bool> filter;
                return _weakMessageFilter.TryGetTarget(out filter) ? filter : null;
            }
        }

        /// <summary>
        /// Delivers at once, on the publishing thread.
        /// </summary>
        private sealed class DefaultProxy : ITinyMessageProxy
        {
            public static readonly DefaultProxy Instance = new DefaultProxy();

            public void Deliver(ITinyMessage message, ITinyMessageSubscription subscription)
            {
                subscription.Deliver(message);
            }
        }
    }
}
