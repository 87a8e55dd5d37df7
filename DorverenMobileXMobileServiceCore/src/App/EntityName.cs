namespace Dorveren.MobileX.MobileService.Core.App
{
    /// <summary>
    /// Entity type names as passed to the readable identifier settings; each is the entity's class name.
    /// </summary>
    public static class EntityName
    {
        public const string ITEM = nameof(Entities.Item);
        public const string TOOL_ITEM = nameof(Entities.ToolItem);
        public const string LABOR_TYPE = nameof(Entities.LaborType);
        public const string SERVICE_TASK = nameof(Entities.ServiceTask);
        public const string SERIALIZED_ITEM = nameof(Entities.SerializedItem);
        public const string SERIALIZED_ITEM_CODE_DESCRIPTION = nameof(Entities.SerializedItemCodeDescriptionEntity);
        public const string TOOLS_BY_TOOL_TYPE = nameof(Entities.ToolsByToolType);
    }
}
