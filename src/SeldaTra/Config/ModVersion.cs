/*
 * Lowers a version to its major.minor.0 floor, e.g. '1.4.7' gives '1.4.0' and null gives '0.0.0'.
 */
namespace SeldaTra.Config;

internal static class ModVersion
{
    public static string SameMinorMinimum(string version)
    {
        var parts = (version ?? "").Split('.');
        string major = parts.Length > 0 && parts[0].Length > 0 ? parts[0] : "0";
        string minor = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : "0";
        return major + "." + minor + ".0";
    }
}
