/*
 * Each member is a single bit, so values combine with | and are tested with &; for example
 * Instance | Public is 4 | 16 = 20.
 */
using System;

namespace TinyIoC
{
    [Flags]
    public enum BindingFlags
    {
        /// <summary>
        /// Zero, so combining it with other flags changes nothing.
        /// </summary>
        Default = 0,
        IgnoreCase = 1 << 0,
        DeclaredOnly = 1 << 1,
        Instance = 1 << 2,
        Static = 1 << 3,
        Public = 1 << 4,
        NonPublic = 1 << 5,
        FlattenHierarchy = 1 << 6,

        /// <summary>
        /// Bit 7 is skipped, so InvokeMethod is 256 rather than 128; bits 19 to 23 are unused
        /// before IgnoreReturn.
        /// </summary>
        InvokeMethod = 1 << 8,
        CreateInstance = 1 << 9,
        GetField = 1 << 10,
        SetField = 1 << 11,
        GetProperty = 1 << 12,
        SetProperty = 1 << 13,
        PutDispProperty = 1 << 14,
        PutRefDispProperty = 1 << 15,
        ExactBinding = 1 << 16,
        SuppressChangeType = 1 << 17,
        OptionalParamBinding = 1 << 18,
        IgnoreReturn = 1 << 24,
    }
}
