using System.Collections.Generic;
using So.Patcher;

namespace So.Client;

/// <summary>
/// The launcher's observable state: everything the window shows. Pure data.
/// </summary>
internal sealed record LauncherView(
    string Status, string Detail, double Progress, string Speed,
    IReadOnlyList<string> Active, bool PlayEnabled, bool Busy, string Versions,
    IReadOnlyList<NewsItem> News, string NewsState, ContentManifest Notes, bool UpdateShown = false, bool UpdateEnabled = false, bool AutoUpdate = true,
    bool AccountShown = false, string AccountName = "", bool SignedIn = false, bool SigningIn = false, IReadOnlyList<FeaturedItem>? Featured = null);
