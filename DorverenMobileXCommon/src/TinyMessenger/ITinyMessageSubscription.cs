namespace TinyMessenger
{
    /// <summary>
    /// Common message subscription interface
    /// </summary>
    public interface ITinyMessageSubscription
    {
        /// <summary>
        /// Subscription token
        /// </summary>
        TinyMessageSubscriptionToken SubscriptionToken { get; }

        /// <summary>
        /// Checks if we should attempt delivery to a recipient
        /// </summary>
        /// <param name="message">Message to be delivered (not used)</param>
        /// <returns>True if delivery should be attempted, false otherwise</returns>
        bool ShouldAttemptDelivery(ITinyMessage message);

        /// <summary>
        /// Delivers a message to the recipient.
        /// </summary>
        /// <param name="message">Message to be delivered.</param>
        /// <remarks>
        /// Assumes that <see cref="ShouldAttemptDelivery" /> has been called beforehand and returned true
        /// </remarks>
        void Deliver(ITinyMessage message);
    }
}
