namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Kinds of information a view model refreshes; the names equal the entity names that
    /// EntitySubmitted carries and that jobs use as concurrency keys.
    /// </summary>
    public enum InfoType
    {
        Activity,
        Assignment,
        HoursAccounting,
        Task
    }
}
