/*
 * Appends the executing assembly's version, or "0" when it has none, as a v query value.
 */
using System.Reflection;

namespace Pelremex.Component.Board;
internal static class PelremexModule
{
    internal static string Path(string path)
        => path+"?v="+Version;

    internal static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0";
}
