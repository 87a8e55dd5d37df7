/*
 * Internal attribute holding nullability flags as bytes. It is allowed once per class, event,
 * field, generic parameter, parameter, property or return value, and it is not inherited.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(
    AttributeTargets.Class |
    AttributeTargets.Event |
    AttributeTargets.Field |
    AttributeTargets.GenericParameter |
    AttributeTargets.Parameter |
    AttributeTargets.Property |
    AttributeTargets.ReturnValue,
    AllowMultiple = false,
    Inherited = false)]
internal sealed class NullableAttribute : Attribute
{
    public readonly byte[] NullableFlags;

    public NullableAttribute(byte b)
    {
        // The single-byte form is wrapped in a one-element array, so both constructors expose
        // flags through the same field.
        this.NullableFlags = new[] { b };
    }


    public NullableAttribute(byte[] b)
    {
        this.NullableFlags = b;
    }
}
