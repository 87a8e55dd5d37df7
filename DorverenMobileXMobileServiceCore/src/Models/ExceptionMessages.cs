namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Names of the validation messages passed to AddError; each value is the key of the message
    /// in CommonAppCore.MessageDictionary.
    /// </summary>
    public static class ExceptionMessages
    {
        public const string ValidationFieldCannotBeEmpty = "ValidationFieldCannotBeEmpty";
        public const string ValidationFieldCannotBeChanged = "ValidationFieldCannotBeChanged";
        public const string ValidationFieldMustBeLaterThanOrEqualToOtherField = "ValidationFieldMustBeLaterThanOrEqualToOtherField";
        public const string ValidationFieldValueIsNotEffectiveToday = "ValidationFieldValueIsNotEffectiveToday";
    }
}
