/*
 * Declares an empty, sealed, internal marker attribute.
 */
using System;

namespace Microsoft.CodeAnalysis;

internal sealed class EmbeddedAttribute : Attribute
{
}
