/*
 * Attribute class with no members; it only marks other code.
 */
namespace Microsoft.CodeAnalysis;

internal sealed class EmbeddedAttribute : global::System.Attribute { }
