/*
 * Declares an empty, sealed, internal attribute class that holds no data.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
