namespace TinyMessenger
{
    /// <summary>
	/// Message hub proxy interface
	/// </summary>
	public interface ITinyMessageProxy
    {
        /// <summary>
        /// Called when the proxy should deliver a message
        /// </summary>
        /// <param name="message">Message that should be delivered</param>
        /// <param name="subscription">Subscription that handled the message</param>
        void Deliver(ITinyMessage message, ITinyMessageSubscription subscription);
    }
}
