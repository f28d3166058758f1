/*
 * Treats a path as access geometry when it contains any fixed keyword, ignoring case.
 */
namespace DordeTix;

internal static class ShipExteriorRules
{
    public static bool KeepAccess(string path)
    {
        // A null path becomes empty, matches no keyword, and returns false.
        path = (path ?? string.Empty).ToLowerInvariant();
        foreach (string keep in new[] { "catwalk", "rail", "ladder", "platform", "ramp", "stairs", "grating" })
            if (path.Contains(keep))
                return true;
        return false;
    }
}
