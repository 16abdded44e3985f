using System.Diagnostics.CodeAnalysis;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Declares the attribute inside the Microsoft.CodeAnalysis namespace, so this assembly defines
    /// its own copy for the compiler to find.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
    internal sealed partial class EmbeddedAttribute : Attribute { }
}
