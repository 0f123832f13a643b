/*
 * Works out which owner colours each galaxy system, paints that territory into a texture and draws
 * it under the map with a legend, and links route planning either to a live server or to a local
 * offline planner. DrawTerritory calls RefreshTerritory, which fills _terrOwners with slots into
 * _terrList and bumps _terrVersion when anything changed. Snapshot then copies that state into a
 * TerritoryJob whose Paint runs inline or on a worker, and Take uploads the finished picture.
 * Route calls go to GameClient when one is present, and otherwise to RoutePlanner, whose result is
 * cached.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using So.Assets;
using So.Audio;
using So.ClientCore;
using So.Contracts;
using So.Sim.Fleet;
using So.Sim.World;
using So.UI;

namespace So.Client;

public sealed partial class GalaxyMap : IFullPanel
{
    /// <summary>
    /// Owners come in three layers, each written over the one before: a base layer (the offline
    /// callback or OwnerOf with the danger book), then strategic-map civs, then territory-map
    /// controllers. The base layer is rebuilt only when the peoples hash, the offline callback, the
    /// colour-blind setting or the index changes, and the method returns at once when all inputs
    /// are the same objects as last time.
    /// </summary>
    void RefreshTerritory(So.Sim.World.Galaxy galaxy, GameClient online, GalaxyMapIndex index)
    {
        int peoples = PeoplesHash(online);
        var strategic = online?.StrategicMap;
        var territory = online?.TerritoryMap;
        // sameBase is false until the first refresh. While it stays true, base owners can still be
        // carried over to a new index.
        bool sameBase = _sigSet && _sigPeoples == peoples && _sigOffline == OfflineTerritory
                        && _sigColourBlind == Theme.ColourBlind;
        bool sameIndex = sameBase && ReferenceEquals(_sigIndex, index);
        if (sameIndex && ReferenceEquals(_sigStrategic, strategic) && ReferenceEquals(_sigTerritory, territory))
            return;

        if (!sameIndex)
        {
            // A new index keeps the owners already worked out for systems it shares with the old one.
            var previous = sameBase ? _sigIndex : null;
            // The old array is kept before it is replaced, so that systems found in the previous
            // index can copy their slot and skip OwnerOf.
            var oldBase = _terrBase;
            // With no carried index the slot numbers start again, so the key table, the list and
            // the civ cache are all emptied. A kept civ owner could hold a colour chosen under the
            // old theme.
            if (previous == null)
            {
                _terrBaseKeys = new Dictionary<string, int>(StringComparer.Ordinal);
                _terrBaseList = [];
                _civOwners.Clear();
            }
            _terrBase = new int[index.Count];
            for (int k = 0; k < index.Count; k++)
            {
                uint id = index.Ids[k];
                // A system missing from the previous index gets -1 and is resolved fresh. For
                // example, id 7 at slot 3 in the old index and slot 5 in the new one gives
                // _terrBase[5] = oldBase[3].
                int was = previous?.IndexOf(id) ?? -1;
                _terrBase[k] = was >= 0
                    ? oldBase[was]
                    : Slot(_terrBaseKeys, _terrBaseList,
                           OfflineTerritory?.Invoke(id) ?? OwnerOf(galaxy, id, null, null, online?.DangerBookAt(id)));
            }
            _sigIndex = index;
            _sigPeoples = peoples;
            _sigOffline = OfflineTerritory;
            _sigColourBlind = Theme.ColourBlind;
            _sigSet = true;
        }
        _sigStrategic = strategic;
        _sigTerritory = territory;

        // The overlays work on copies of the base keys and list. Base slot numbers stay valid, and
        // overlay owners added here never leak into the base.
        var keys = new Dictionary<string, int>(_terrBaseKeys, StringComparer.Ordinal);
        var list = new List<TerritoryOwner>(_terrBaseList);
        // _terrNext is a spare buffer that swaps with _terrOwners, so a refresh at the same size
        // allocates nothing.
        if (_terrNext.Length != index.Count)
            _terrNext = new int[index.Count];
        var owners = _terrNext;
        Array.Copy(_terrBase, owners, _terrBase.Length);

        if (strategic != null)
            foreach (var sys in strategic.Systems)
            {
                // A negative CivId marks a system with no civ, so it keeps its base owner.
                if (sys.CivId < 0) continue;
                int at = index.IndexOf(sys.SystemId);
                if (at < 0) continue;
                var civ = online.CivOf(sys.SystemId);
                if (civ == null) continue;
                // Owners are cached per civ id and made again only when the stored civ object
                // differs from the current one.
                if (!_civOwners.TryGetValue(civ.CivId, out var cached) || cached.Item1 != civ)
                    _civOwners[civ.CivId] = cached = (civ, OwnerOf(galaxy, sys.SystemId, null, civ, null));
                owners[at] = Slot(keys, list, cached.Item2);
            }

        if (territory != null)
            foreach (var sys in territory.Systems)
            {
                // Entries with neither a controller nor a realm leave the strategic or base owner
                // in place. Any other entry overrides them, because this loop runs last.
                if (sys.ControllerName.Length == 0 && sys.Realm.Length == 0) continue;
                int at = index.IndexOf(sys.SystemId);
                if (at >= 0)
                    owners[at] = Slot(keys, list, OwnerOf(galaxy, sys.SystemId, sys, null, null));
            }

        // The version moves only if a slot number or an owner in the list actually differs. A
        // refresh that rebuilds identical data leaves the current picture valid.
        bool same = owners.AsSpan().SequenceEqual(_terrOwners) && list.SequenceEqual(_terrList);
        // The previous owners array becomes the next scratch buffer. A fresh one is made only when
        // the index size has changed.
        _terrNext = _terrOwners.Length == owners.Length ? _terrOwners : new int[owners.Length];
        _terrOwners = owners;
        _terrList = list;
        if (!same)
            _terrVersion++;
        // Spacing depends only on the index geometry, so it is measured once for each index
        // object.
        if (!ReferenceEquals(index, _terrSpacingFor))
        {
            _terrSpacingFor = index;
            _terrSpacing = TypicalLane(index);
        }
    }

    /// <summary>
    /// Cached on the Standing object's reference. The hash mixes each people's faction and its
    /// systems in order, so reordering also counts as a change. With no standing it hashes an empty
    /// sequence.
    /// </summary>
    int PeoplesHash(GameClient online)
    {
        if (ReferenceEquals(online?.Standing, _peoplesFrom))
            return _peoplesHash;
        _peoplesFrom = online?.Standing;
        var hash = new HashCode();
        foreach (var people in online?.Standing?.Peoples ?? [])
        {
            hash.Add(people.Faction);
            foreach (uint system in people.Systems)
                hash.Add(system);
        }
        return _peoplesHash = hash.ToHashCode();
    }

    /// <summary>
    /// Turns an owner into its list position, deduplicated by Key; a null owner gives -1. The first
    /// owner added under a key fixes its colour. In colour-blind mode only non-civ keys get a
    /// picked colour.
    /// </summary>
    static int Slot(Dictionary<string, int> keys, List<TerritoryOwner> list, TerritoryOwner? o)
    {
        if (o is not { } owner)
            return -1;
        if (keys.TryGetValue(owner.Key, out int at))
            return at;
        if (Theme.ColourBlind && !owner.Key.StartsWith(CivKeyPrefix, StringComparison.Ordinal))
            owner = owner with { Rgb = TerritoryField.ColourBlindPick(owner.Key) };
        keys[owner.Key] = list.Count;
        list.Add(owner);
        return list.Count - 1;
    }

    /// <summary>The median lane length, sampled; without lanes, the mean spacing of the
    /// systems over the index's bounds.</summary>
    internal static double TypicalLane(GalaxyMapIndex index)
    {
        int lanes = index.LaneA.Length;
        if (lanes > 0)
        {
            // Long lane lists are sampled: 10,000 lanes give step 2 and 5,000 samples, while
            // anything under 8,000 lanes is measured in full.
            int step = Math.Max(1, lanes / 4000);
            var lengths = new List<double>(lanes / step + 1);
            for (int i = 0; i < lanes; i += step)
            {
                double dx = index.X[index.LaneA[i]] - index.X[index.LaneB[i]];
                double dy = index.Y[index.LaneA[i]] - index.Y[index.LaneB[i]];
                lengths.Add(Math.Sqrt(dx * dx + dy * dy));
            }
            lengths.Sort();
            // Count/2 is the upper median for an even count. A zero median, from coincident
            // endpoints, falls through to the area estimate.
            if (lengths[lengths.Count / 2] > 0d)
                return lengths[lengths.Count / 2];
        }
        // For example, bounds of 100 by 100 with 25 systems give sqrt(10000/25) = 20. Both the
        // area and the result are clamped to at least 1.
        double area = Math.Max(1d, (index.MaxX - index.MinX) * (index.MaxY - index.MinY));
        return Math.Max(1d, Math.Sqrt(area / Math.Max(1, index.Count)));
    }

    /// <summary>
    /// Frees the texture and sets the level to int.MinValue, so the next draw sees a level mismatch
    /// and paints again.
    /// </summary>
    void ReleaseTerritory()
    {
        ArtImages.Release(_terrTex);
        _terrTex = 0;
        _terrLevel = int.MinValue;
    }

    void DrawTerritory(UiContext ui, So.Sim.World.Galaxy galaxy, GameClient online, GalaxyMapIndex index,
                       float originX, float h, double vx0, double vy0, double vx1, double vy1)
    {
        // Asks for the strategic map when it is missing, so the civ layer can fill in on later
        // frames.
        if (online != null && online.StrategicMap == null)
            online.RefreshStrategicMap();
        RefreshTerritory(galaxy, online, index);
        // Zoom levels go in half-octaves: _ppl of 4 gives log2 2 and level 4, and _ppl of 5.66
        // gives level 5.
        int level = (int)Math.Floor(Math.Log2(_ppl) * 2d);

        var pending = _terrPending;
        // A failed job writes its own level, version and box back as built, so the same view is
        // not resubmitted every frame. A successful job is used only if it still matches the zoom
        // and covers the view; otherwise it is dropped.
        if (pending != null && pending.IsCompleted)
        {
            _terrPending = null;
            if (!pending.IsCompletedSuccessfully)
                (_terrLevel, _terrBuilt, _terrBox) = _pendingFor;
            else if (pending.Result.Level == level && Covers(pending.Result.Box, vx0, vy0, vx1, vy1))
                Take(pending.Result);
        }
        // When the version moved but every pictured system keeps its colour, the current picture
        // is accepted as up to date without painting.
        if (_terrBuilt != _terrVersion && _terrPending == null && PictureColoursSame())
            _terrBuilt = _terrVersion;
        // Repaint when the view leaves the box, the level or version changes, or the texture was
        // evicted. _terrNoRoom stops endless retries after an upload failed. Only one job runs at
        // a time.
        if ((!Covers(_terrBox, vx0, vy0, vx1, vy1) || level != _terrLevel || _terrBuilt != _terrVersion
             || !_terrNoRoom && !ArtImages.Held(_terrTex)) && _terrPending == null)
        {
            var paint = Snapshot(index, level, vx0, vy0, vx1, vy1);
            if (TerritorySynchronous)
                Take(paint());
            else
                _terrPending = Task.Run(paint);
        }
        if (!ArtImages.Held(_terrTex))
            return;

        var (left, top, right, bottom) = _terrBox;
        // World to screen: x grows right from originX, and y is flipped around the middle of the
        // height, so the box's top (larger world y) maps to the smaller screen y.
        var a = new Vector2((float)(originX + (left - _cx) * _ppl), (float)(h / 2f - (top - _cy) * _ppl));
        var b = new Vector2((float)(originX + (right - _cx) * _ppl), (float)(h / 2f - (bottom - _cy) * _ppl));
        ui.Draw.Image(_terrTex, new UiRect(a.X, a.Y, b.X - a.X, b.Y - a.Y), uint.MaxValue);
    }

    /// <summary>Whether the drawn picture's colours still match the owners now held.</summary>
    bool PictureColoursSame()
    {
        // Unowned systems compare as opaque black, the same value Snapshot stores for them.
        for (int i = 0; i < _picIdx.Length; i++)
        {
            int system = _picIdx[i];
            int owner = system < _terrOwners.Length ? _terrOwners[system] : -1;
            if ((owner < 0 ? 0xFF000000u : _terrList[owner].Rgb) != _picRgb[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// The new texture is uploaded before the old one is released. A non-positive handle marks no
    /// room and leaves _terrTex at 0.
    /// </summary>
    void Take(TerritoryPicture pic)
    {
        int tex = ArtImages.Upload(pic.W, pic.H, pic.Rgba);
        _terrNoRoom = tex <= 0;
        (_terrBox, _terrLevel, _terrBuilt) = (pic.Box, pic.Level, pic.Version);
        (_picIdx, _picRgb) = (pic.Idx, pic.Rgb);
        TerritoryLast = (pic.W, pic.H, pic.Idx.Length, pic.Ms);
        TerritoryBuilds++;
        ArtImages.Release(_terrTex);
        _terrTex = Math.Max(0, tex);
    }

    /// <summary>The state one territory picture is painted from, copied so the painting can
    /// run off the frame.</summary>
    sealed partial class TerritoryJob
    {
        /// <summary>
        /// Level, size in texels and the owner version the picture was made for. Texel, Left, Top
        /// and Radius are in world units.
        /// </summary>
        public int Level, W, H, Version;
        public double Texel, Left, Top, Radius;
        public List<int> Points;
        public Dictionary<int, int> At;
        public int[] Idx, LaneA, LaneB, Owners;
        public float[] Xs, Ys;
        public uint[] Rgb, Colours;
        public (double, double, double, double) Box;
    }

    /// <summary>Gathers a picture half a view larger than the view on every side, texels
    /// snapped to the zoom level and capped at <see cref="TerritoryMaxTexels"/> a side.</summary>
    Func<TerritoryPicture> Snapshot(GalaxyMapIndex index, int level, double vx0, double vy0, double vx1, double vy1)
    {
        var job = new TerritoryJob { Level = level };
        // Each level halves the texel every two steps: level 4 gives scale 4 and a texel of 0.75
        // world units.
        double scale = Math.Pow(2d, level / 2d);
        job.Texel = 3d / scale;
        double spanX = vx1 - vx0;
        double spanY = vy1 - vy0;
        // Edges snap outward to whole texels. With view x 10 to 20 and a texel of 0.75, Left =
        // floor(5/0.75)·0.75 = 4.5, right = ceil(25/0.75)·0.75 = 25.5, and W = 28.
        job.Left = Math.Floor((vx0 - spanX * 0.5) / job.Texel) * job.Texel;
        double right = Math.Ceiling((vx1 + spanX * 0.5) / job.Texel) * job.Texel;
        double bottom = Math.Floor((vy0 - spanY * 0.5) / job.Texel) * job.Texel;
        job.Top = Math.Ceiling((vy1 + spanY * 0.5) / job.Texel) * job.Texel;
        job.W = (int)Math.Round((right - job.Left) / job.Texel);
        job.H = (int)Math.Round((job.Top - bottom) / job.Texel);
        // Over the cap, the texel grows by longest side ÷ cap. Ceiling and Min keep both sides
        // within the cap, and right and bottom are recomputed so the box spans exactly W by H
        // texels.
        if (job.W > TerritoryMaxTexels || job.H > TerritoryMaxTexels)
        {
            job.Texel *= Math.Max(job.W, job.H) / (double)TerritoryMaxTexels;
            job.W = Math.Min(TerritoryMaxTexels, (int)Math.Ceiling((right - job.Left) / job.Texel));
            job.H = Math.Min(TerritoryMaxTexels, (int)Math.Ceiling((job.Top - bottom) / job.Texel));
            right = job.Left + job.W * job.Texel;
            bottom = job.Top - job.H * job.Texel;
        }
        // Reach scales with typical lane spacing but never drops below 2.5 texels, so small
        // territories remain visible when zoomed out.
        job.Radius = Math.Max(_terrSpacing * TerritoryReach, 2.5 * job.Texel);

        job.Points = [];
        // Systems and lanes are gathered from the box grown by the radius, so owners just outside
        // the picture still colour its edges.
        index.SystemsIn(job.Left - job.Radius, bottom - job.Radius, right + job.Radius, job.Top + job.Radius, job.Points);
        var near = new List<int>();
        index.LanesNear(job.Left - job.Radius, bottom - job.Radius, right + job.Radius, job.Top + job.Radius, near);
        job.At = new Dictionary<int, int>(job.Points.Count);
        for (int k = 0; k < job.Points.Count; k++)
            job.At[job.Points[k]] = k;

        // Only lanes inside one owner's territory are carried into the picture.
        var laneA = new List<int>(near.Count);
        var laneB = new List<int>(near.Count);
        foreach (int lane in near)
        {
            int from = index.LaneA[lane];
            int to = index.LaneB[lane];
            // The bounds guards give -1, meaning unowned, for lane ends beyond the owners array.
            int ownerFrom = from < _terrOwners.Length ? _terrOwners[from] : -1;
            int ownerTo = to < _terrOwners.Length ? _terrOwners[to] : -1;
            if (ownerFrom >= 0 && ownerFrom == ownerTo)
            {
                laneA.Add(job.PointOf(from));
                laneB.Add(job.PointOf(to));
            }
        }

        job.Idx = job.Points.ToArray();
        job.LaneA = laneA.ToArray();
        job.LaneB = laneB.ToArray();
        job.Xs = new float[job.Idx.Length];
        job.Ys = new float[job.Idx.Length];
        job.Owners = new int[job.Idx.Length];
        job.Rgb = new uint[job.Idx.Length];
        for (int s = 0; s < job.Idx.Length; s++)
        {
            job.Xs[s] = index.X[job.Idx[s]];
            job.Ys[s] = index.Y[job.Idx[s]];
            job.Owners[s] = _terrOwners[job.Idx[s]];
            job.Rgb[s] = job.Owners[s] < 0 ? 0xFF000000u : _terrList[job.Owners[s]].Rgb;
        }
        // The whole palette is copied by slot, apart from the per-system colours that
        // PictureColoursSame later compares.
        job.Colours = _terrList.Select(o => o.Rgb).ToArray();
        job.Version = _terrVersion;
        job.Box = (job.Left, job.Top, right, bottom);
        // Kept so a failed job can still mark this level, version and box as handled.
        _pendingFor = (job.Level, job.Version, job.Box);
        // Returns the job's Paint method, which runs on the copied job rather than on the map's
        // live arrays.
        return job.Paint;
    }

    /// <summary>The owners holding the most systems in view, six at most, above
    /// <paramref name="bottom"/>; returns the legend's top.</summary>
    float DrawTerritoryLegend(UiContext ui, UiFont small, float x, float bottom)
    {
        // Counts are worked out again only when the owners, the visible set size, the pan or the
        // zoom change.
        var key = (_terrVersion, _vis.Count, _cx, _cy, _ppl);
        if (key != _legendFor)
        {
            _legendFor = key;
            _legendRows.Clear();
            _legendMore = null;
            // The counts buffer only grows. Entries past the list's count are never read.
            if (_terrCount.Length < _terrList.Count)
                _terrCount = new int[_terrList.Count];
            Array.Clear(_terrCount, 0, _terrList.Count);
            foreach (int v in _vis)
                if (v < _terrOwners.Length && _terrOwners[v] >= 0)
                    _terrCount[_terrOwners[v]]++;
            // Ties in system count are broken by ordinal key, so the legend order stays fixed
            // between frames.
            var ranked = Enumerable.Range(0, _terrList.Count)
                .Where(k => _terrCount[k] > 0)
                .OrderByDescending(k => _terrCount[k])
                .ThenBy(k => _terrList[k].Key, StringComparer.Ordinal)
                .ToList();
            foreach (int o in ranked.Take(6))
                _legendRows.Add((Loc.F("{0} · {1}", _terrList[o].Name,
                                       _terrCount[o] == 1 ? Loc.T("1 system") : Loc.F("{0} systems", _terrCount[o])),
                                 _terrList[o].Rgb));
            if (ranked.Count > 6)
                _legendMore = Loc.F("and {0} more", ranked.Count - 6);
        }
        if (_legendRows.Count == 0)
            return bottom;

        float s = ui.Scale;
        string title = Loc.T("TERRITORY IN VIEW");
        int rows = _legendRows.Count + (_legendMore != null ? 1 : 0);
        float width = small.Measure(title) + 16f * s;
        foreach (var (text, _) in _legendRows)
            width = Math.Max(width, small.Measure(text) + 40f * s);
        if (_legendMore != null)
            width = Math.Max(width, small.Measure(_legendMore) + 40f * s);
        width = Math.Min(width, 360f * s);
        float line = small.LineHeight + 4f * s;
        // One extra row holds the title, and 8 scaled pixels of padding sit above the bottom edge.
        var box = new UiRect(x, bottom - (rows + 1) * line - 8f * s, width, (rows + 1) * line + 8f * s);
        ui.Panel(box);
        ui.Draw.Text(small, box.X + 8f * s, box.Y + 4f * s, title, Theme.TextDim);
        for (int r = 0; r < rows; r++)
        {
            float y = box.Y + 4f * s + (r + 1) * line;
            if (r < _legendRows.Count)
            {
                var dot = new Vector2(box.X + 18f * s, y + small.LineHeight / 2f);
                ui.Draw.Circle(dot, 6f * s, FlagColour(_legendRows[r].Item2, 90));
                ui.Draw.Ring(dot, 6f * s, 1.4f * s, FlagColour(_legendRows[r].Item2, 230));
                ui.Draw.Text(small, box.X + 32f * s, y, Hud.Fit(small, _legendRows[r].Item1, width - 40f * s), Theme.Text);
            }
            else
                ui.Draw.Text(small, box.X + 32f * s, y, _legendMore, Theme.TextDim);
        }
        // Returns the panel's top so the caller can stack further panels above it.
        return box.Y;
    }

    /// <summary>
    /// Draws a cloud from two overlapping circles offset from the centre by fractions of r.
    /// </summary>
    static void IconCloud(DrawList d, Vector2 c, float r, uint col)
    {
        d.Circle(c + new Vector2(-r * 0.35f, r * 0.15f), r * 0.6f, col);
        d.Circle(c + new Vector2(r * 0.35f, -r * 0.1f), r * 0.7f, col);
    }

    public bool Shift { get; set; }

    public bool NodeView { get; set; }

    public IReadOnlyList<KnownGateInfo> OfflineGates { get; set; }
    public IReadOnlyList<(uint A, uint B)> OfflineHiddenLanes { get; set; }
    public So.Sim.World.Galaxy OfflineGalaxy { get; set; }
    /// <summary>
    /// Prefers the live client's lanes, then the offline set, and otherwise uses empty.
    /// </summary>
    IReadOnlyList<(uint, uint)> HiddenLanesOf(GameClient online) => online?.HiddenLanes
        ?? OfflineHiddenLanes ?? [];

    /// <summary>Offline: the plan's fuel, (tank, full tank); absent means no fuel limit.</summary>
    public (int Tank, int Full)? OfflineFuel { get; set; }

    public Func<uint, bool> OfflinePort { get; set; }

    public bool OfflineLongJumps { get; set; }

    internal static float? FixedTime { get; set; }

    internal string SearchText
    {
        get => _search;
        set => _search = value;
    }

    internal bool ListOpen
    {
        get => _listOpen;
        set => _listOpen = value;
    }

    internal void SetModeForSheet(RouteMode mode) => _offlineMode = mode;

    /// <summary>
    /// Unlike AddWaypoint, this adds no destination check and no eight-waypoint cap; it only skips
    /// duplicates.
    /// </summary>
    internal void AddWaypointForSheet(uint system)
    {
        if (!_offlineWaypoints.Contains(system))
            _offlineWaypoints.Add(system);
    }

    static uint GateColour => Theme.Rgba(120, 200, 255);

    static uint FuelColour => Theme.Fuel;

    static uint VoidColour => Theme.Rgba(170, 120, 255);

    // --- route planning: the seam between the server's verbs and the offline planner ---

    /// <summary>The route mode: live from the server's plan, offline from the map's own.</summary>
    public RouteMode Mode(GameClient online) => online?.RouteMode ?? _offlineMode;

    IReadOnlyList<uint> WaypointsOf(GameClient online) => online?.Waypoints ?? _offlineWaypoints;

    IReadOnlyList<KnownGateInfo> GatesOf(GameClient online)
        => online?.KnownGateList ?? OfflineGates ?? [];

    /// <summary>Route stops, gates, fuel stops and tolls for the selected destination: live
    /// from the server's last plan, offline from the map's own planner.</summary>
    MapRoute RouteOf(GameClient online, So.Sim.World.Galaxy galaxy, uint here, IReadOnlySet<uint> known)
    {
        // Live mode copies the server's last plan and uses zero tolls and no shortfall when there
        // is no plan.
        if (online != null)
            return new MapRoute(online.Route, online.RouteVia, online.FuelStops,
                                online.Plan?.Tolls ?? 0, online.Plan?.FuelShort ?? false);
        if (_selected is not { } to || OfflinePlan(galaxy, here, to, known) is not { } r)
            return MapRoute.None;
        return new MapRoute(
            [.. r.Steps.Select(s => s.System)], [.. r.Steps.Select(s => s.Gate)],
            r.FuelStops.ToHashSet(), r.Tolls, r.FuelShort);
    }

    internal PlannedRoute OfflineRoute => _planCache;

    /// <summary>The offline plan, cached on every input it is made from.</summary>
    PlannedRoute OfflinePlan(So.Sim.World.Galaxy galaxy, uint here, uint to, IReadOnlySet<uint> known)
    {
        // The key folds the waypoints, fuel, the port callback's identity hash and every gate
        // field into one string. Gate and hidden-lane counts are packed into one number.
        var key = (here, to, known.Count, _offlineMode,
                   string.Join(',', _offlineWaypoints) + "|" + OfflineFuel + "|" + RuntimeHelpers.GetHashCode(OfflinePort) + "|"
                   + string.Join(',', (OfflineGates ?? []).Select(g => (g.GateId, g.SystemId, g.LinkSystemId, g.Toll, g.Npc))),
                   (OfflineGates?.Count ?? 0) * 1000 + (OfflineHiddenLanes?.Count ?? 0));
        if (_planKey is { } k && k == key) return _planCache;
        _planKey = key;
        var gates = (OfflineGates ?? []).Select(g => new RouteGate(
            g.GateId, g.SystemId, g.LinkSystemId, g.Toll, g.Npc)).ToArray();
        // Gate destinations count as passable even when unknown, so routes can go through a gate
        // into unexplored space.
        var ends = gates.Select(g => g.To).ToHashSet();
        var req = new RouteRequest
        {
            From = here, To = to, Waypoints = [.. _offlineWaypoints], Mode = _offlineMode,
            Gates = gates,
            Passable = s => known.Contains(s) || ends.Contains(s),
        };
        req = req with { Lanes = OfflineHiddenLanes ?? [] };
        // No fuel setting means int.MaxValue jumps, which is effectively unlimited.
        req = req with { TankJumps = OfflineFuel?.Tank ?? int.MaxValue };
        req = req with { FullTankJumps = OfflineFuel?.Full ?? int.MaxValue };
        req = req with { Port = OfflinePort };
        _planCache = RoutePlanner.Plan(galaxy, req);
        return _planCache;
    }

    void SetMode(RouteMode mode, GameClient online)
    {
        if (online != null)
        {
            online.RouteMode = mode;
            // Changing mode online plots the route to the current selection again, so the server
            // plan follows the new mode.
            if (_selected is { } to) online.PlotRoute(to);
        }
        else _offlineMode = mode;
    }

    void AddWaypoint(uint system, GameClient online)
    {
        // Does nothing without a destination, or when the waypoint is the destination itself.
        if (_selected is not { } to || system == to) return;
        if (online != null) { online.AddWaypoint(system); online.PlotRoute(to); return; }
        // Offline waypoints are unique and limited to eight.
        if (!_offlineWaypoints.Contains(system) && _offlineWaypoints.Count < 8)
            _offlineWaypoints.Add(system);
    }

    void ClearWaypoints(GameClient online)
    {
        // Online, the route is plotted again after clearing, if a destination is selected.
        if (online != null) { online.ClearWaypoints(); if (_selected is { } to) online.PlotRoute(to); }
        else _offlineWaypoints.Clear();
    }

    public void Visit(uint system) => Prefs.Visit(system);
}
