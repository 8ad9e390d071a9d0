using System.IO;
using System.Reflection;

namespace XWinUI.Platform;

/// <summary>
/// Resolves well-known on-disk locations for app state.
/// `<see cref="LocalFolder"/>` is the app's local state folder,
/// `%LOCALAPPDATA%\$(Publisher)\$(Product)\`, created on first access.
/// `$(Product)` comes from the entry assembly's `AssemblyProductAttribute`, falling back to the
/// assembly name and then "App"; `$(Publisher)` comes from `AssemblyCompanyAttribute`, falling back
/// to `$(Product)`. Either can be overridden explicitly (set before first access to
/// `<see cref="LocalFolder"/>`).
/// </summary>
public static class AppStoragePaths
{
    /// <summary>
    /// Lazy is thread-safe by default, so the path resolves once; Publisher or Product set
    /// afterwards is ignored.
    /// </summary>
    private static readonly Lazy<string> LocalFolderPath = new(ResolveLocalFolder);

    /// <summary>The `%LOCALAPPDATA%\$(Publisher)\$(Product)\` folder; created on first access.</summary>
    public static string LocalFolder => LocalFolderPath.Value;

    /// <summary>Overrides the `AssemblyCompanyAttribute` value used for the folder name; must be set before the first access to `<see cref="LocalFolder"/>`.</summary>
    public static string? Publisher { get; set; }

    /// <summary>Overrides the `AssemblyProductAttribute` value used for the folder name; must be set before the first access to `<see cref="LocalFolder"/>`.</summary>
    public static string? Product { get; set; }

    private static string ResolveLocalFolder()
    {
        var assembly = Assembly.GetEntryAssembly();
        var product = Coalesce(
            Product,
            assembly?.GetCustomAttribute<AssemblyProductAttribute>()?.Product,
            assembly?.GetName().Name,
            "App");
        // Without a company attribute the publisher repeats the product, e.g. product "Foo" gives
        // %LOCALAPPDATA%\Foo\Foo.
        var publisher = Coalesce(
            Publisher,
            assembly?.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company,
            product);

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), publisher, product);
        // Succeeds without change when the folder already exists.
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Whitespace-only values are skipped and non-blank ones are returned untrimmed; "App" is
    /// returned when every candidate is blank.
    /// </summary>
    private static string Coalesce(params string?[] candidates)
    {
        foreach (var candidate in candidates)
            if (!string.IsNullOrWhiteSpace(candidate)) return candidate;
        return "App";
    }
}
