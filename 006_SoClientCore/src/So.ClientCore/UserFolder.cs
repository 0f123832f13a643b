using System;
using System.IO;
using System.Linq;

namespace So.ClientCore;

/// <summary>
/// The folder a client keeps its own user data in. Per user, so every player of the machine gets their own,
/// and per profile: <c>--profile &lt;name&gt;</c> opens that profile, and without it the client uses the
/// app's own folder, which is the first profile.
/// </summary>
public static class UserFolder
{
    /// <summary>
    /// Root and Display both build their paths from this name, so changing it moves where every
    /// profile's data is looked for.
    /// </summary>
    public const string AppFolderName = "SomethingOnline";

    /// <summary>Under the app's folder, so the first profile stays in the app's folder itself.</summary>
    public const string ProfilesFolderName = "profiles";

    /// <summary>The command line option that names a profile.</summary>
    public const string ProfileOption = "--profile";

    /// <summary>The longest profile name, which sticks to characters that are safe in a folder name on any machine.</summary>
    public const int MaxNameLength = 32;

    /// <summary>
    /// This is static, so one UseRoot call changes the root for the whole process, including
    /// Current and SettingsPath.
    /// </summary>
    private static string? _rootOverride;

    /// <summary>
    /// Everything under one app folder, which is where the user would expect to look for it.
    /// </summary>
    public static string Root =>
        _rootOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolderName);

    /// <summary>Points the folder somewhere else, for a process whose writer is not going to live under the app data folder.</summary>
    public static void UseRoot(string root) => _rootOverride = root;

    /// <summary>The current profile's name, or null for the first profile.</summary>
    public static string? Profile { get; private set; }

    /// <summary>Where the current profile keeps its user data, and so where its settings live.</summary>
    public static string Current => Resolve(Root, Profile);

    /// <summary>A file in the current profile's folder.</summary>
    public static string PathFor(string name) => Path.Combine(Current, name);

    /// <summary>The settings file of the current profile.</summary>
    public static string SettingsPath => PathFor("settings.json");

    /// <summary>
    /// Named with <paramref name="profile"/>, or the app's own folder when there is none.
    /// </summary>
    public static string Resolve(string root, string? profile) =>
        profile is null ? root : Path.Combine(root, ProfilesFolderName, profile);

    /// <summary>A path in the form that is quoted in a report, under the folder the user is pointed at and the profile in use.</summary>
    public static string Display(string name) =>
        Path.Combine(
            "%APPDATA%",
            Profile is null ? AppFolderName : Path.Combine(AppFolderName, ProfilesFolderName, Profile),
            name);

    /// <summary>
    /// What a profile name can be: one to <see cref="MaxNameLength"/> letters, digits, dashes or underscores,
    /// because the name becomes a folder on the machine.
    /// </summary>
    public static bool IsValidName(string? name) =>
        name is { Length: > 0 and <= MaxNameLength }
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// The profile named on a client's command line, or why the name given there cannot be used.
    /// </summary>
    public static (string? Profile, string? Error) Parse(string[] args)
    {
        // The option is matched ignoring case, and only its first occurrence counts. The name has
        // to be the next separate argument.
        var position = Array.FindIndex(args, a => a.Equals(ProfileOption, StringComparison.OrdinalIgnoreCase));
        if (position < 0) return (null, null);

        // When the option is the last argument there is no value. IsValidName rejects null, so
        // this reports an error instead of using the first profile.
        var value = position + 1 < args.Length ? args[position + 1] : null;
        return IsValidName(value)
            ? (value, null)
            : (null, ClientText.F("{0} {1}: a profile name is 1 to {2} letters, digits, dashes or underscores", ProfileOption, value, MaxNameLength));
    }

    /// <summary>What a client's own start code does with its command line: the profile it runs under, or why the line cannot be used.</summary>
    public static string? Configure(string[] args)
    {
        var (profile, error) = Parse(args);
        // On an error Profile keeps whatever it held before; it does not fall back to the first
        // profile.
        if (error is null) Profile = profile;
        return error;
    }

    /// <summary>What the shell does with a player's pick, before it starts a client in it.</summary>
    public static void Use(string? profile)
    {
        // Null is allowed and selects the first profile, which is the app's own folder.
        if (profile is not null && !IsValidName(profile)) throw new ArgumentException("bad profile name", nameof(profile));
        Profile = profile;
    }

    /// <summary>The argument that starts a client in this profile, or nothing for the first profile.</summary>
    public static string[] ChildArgs => Profile is null ? [] : [ProfileOption, Profile];

    /// <summary>
    /// The arguments a launcher hands a client, with the current profile added when there is one.
    /// </summary>
    public static string WithProfile(string arguments) =>
        Profile is null ? arguments : $"{arguments} {ProfileOption} {Profile}";
}
