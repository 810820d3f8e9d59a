/*
 * Defines an internal attribute for modules that stores one integer version, set only through its
 * constructor.
 */
namespace System.Runtime.CompilerServices {
    /// <summary>
    /// At most one may be applied per module.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) { Version = version; }
    }
}
