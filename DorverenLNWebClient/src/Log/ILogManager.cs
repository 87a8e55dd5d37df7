namespace Dorveren.LN.WebClient.Log
{
    /// <summary>
    /// Log manager interface
    /// </summary>
    public interface ILogManager
    {
        /// <summary>
        /// Gets a ILogger instance
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns>logger instance</returns>
        ILogger GetLogger<T>();
    }
}
