namespace So.UI;

/// <summary>Where the UI's three weights live.</summary>
public sealed record UiFontFiles(string Regular, string Bold, string Semibold, bool Shipped)
{
    /// <summary>The folder the shipped fonts live in, relative to the application.</summary>
    public const string Folder = "assets/fonts";

    /// <summary>The shipped fonts, else the system's Segoe UI; null when neither exists.</summary>
    public static UiFontFiles? Resolve(string? shippedDir = null)
    {
        shippedDir ??= Path.Combine(AppContext.BaseDirectory, "assets", "fonts");
        string regular = Path.Combine(shippedDir, "ui-regular.ttf");
        // Shipped fonts win over system ones; a missing bold or semibold file falls back to the
        // regular file, each independently.
        if (File.Exists(regular))
            return new UiFontFiles(regular,
                Or(Path.Combine(shippedDir, "ui-bold.ttf"), regular),
                Or(Path.Combine(shippedDir, "ui-semibold.ttf"), regular),
                Shipped: true);

        string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        string windows = Path.Combine(fonts, "segoeui.ttf");
        return File.Exists(windows)
            ? new UiFontFiles(windows,
                Or(Path.Combine(fonts, "segoeuib.ttf"), windows),
                Or(Path.Combine(fonts, "seguisb.ttf"), windows),
                Shipped: false)
            : null;
    }

    /// <summary>
    /// Walks up from the application's folder to the first one holding the shipped fonts.
    /// </summary>
    public static UiFontFiles? FromRepository()
    {
        // Stops at the first ancestor holding ui-regular.ttf; with none, resolves beside the
        // application and then among the system fonts.
        for (DirectoryInfo? dir = new(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string shipped = Path.Combine(dir.FullName, "assets", "fonts");
            if (File.Exists(Path.Combine(shipped, "ui-regular.ttf"))) return Resolve(shipped);
        }
        return Resolve();
    }

    private static string Or(string path, string fallback) => File.Exists(path) ? path : fallback;
}
