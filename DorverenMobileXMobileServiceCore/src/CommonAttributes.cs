using System;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Marks a view model property that a view binds to; Name is the bound name when it differs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class BindablePropertyViewAttribute : Attribute
    {
        public BindablePropertyViewAttribute(string name = null)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Dorveren.MobileX.Common.Logging
{
    public enum LogSubProcess
    {
        HSECase
    }
}

namespace Dorveren.MobileX.Common.Attributes
{
    using Dorveren.MobileX.Common.Logging;

    /// <summary>
    /// Marks a method as the handler of a request of a container.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ContainerRequestMethodAttribute : Attribute
    {
        public ContainerRequestMethodAttribute(string container, string method)
        {
            Container = container;
            Method = method;
        }

        public string Container { get; }

        public string Method { get; }
    }

    /// <summary>
    /// Marks a web method whose model argument is logged under the given sub process.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class LogWebMethodWithModelArgumentAttribute : Attribute
    {
        public LogWebMethodWithModelArgumentAttribute(LogSubProcess subProcess)
        {
            SubProcess = subProcess;
        }

        public LogSubProcess SubProcess { get; }
    }

    /// <summary>
    /// Marks a method that must be kept (not removed as unused).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class KeepablePropertyMethodAttribute : Attribute
    {
    }
}
