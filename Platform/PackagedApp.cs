using System.Runtime.InteropServices;
using System.Text;

namespace CalbeRen.Platform;

// Whether the process runs with a package identity (an MSIX / Store build).
public static class PackagedApp
{
    private const int AppModelErrorNoPackage = 15700;

    public static bool IsPackaged { get; } = Query(GetCurrentPackageFullName) != null;

    // The package family name, which names the package's own data folder; null when unpackaged.
    internal static string? FamilyName { get; } = IsPackaged ? Query(GetCurrentPackageFamilyName) : null;

    private delegate int PackageQuery(ref int length, StringBuilder? buffer);

    private static string? Query(PackageQuery query)
    {
        try
        {
            int length = 0;
            if (query(ref length, null) == AppModelErrorNoPackage) return null;
            var buffer = new StringBuilder(length);
            return query(ref length, buffer) == 0 ? buffer.ToString() : null;
        }
        catch { return null; } // before Windows 8, or not on Windows at all
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref int packageFamilyNameLength, StringBuilder? packageFamilyName);
}
