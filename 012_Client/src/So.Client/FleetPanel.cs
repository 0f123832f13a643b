using System;
using System.Collections.Generic;
using System.Linq;
using So.ClientCore;
using So.Contracts;
using So.Sim.Economy;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>The player's fleet panel.</summary>
internal sealed partial class FleetPanel : IFullPanel
{
    private uint _selected;
    private FleetOrderInfo? _card;
    private bool _more;
    private bool _saleOpen;
    private int _split;
    private Guid _lastCommand;

    /// <summary>What the player has asked for, so the panel does not ask again every frame.</summary>
    private bool _hangarAsked;

    private int _yardFilter;
    private bool _wrecksAsked;
    private uint _naming;
    private Guid _nameSent;
    private static IFleetControl? _names;

    private int _saleStep;
    private int _moveTo;

    /// <summary>Where everything is sold from.</summary>
    private static IReadOnlyList<MarketSpec> Markets =>
        MarketBuilder.Cached(Galaxy.Launch, EconomyCatalog.Default);

    /// <summary>
    /// Builds a new array on every read.
    /// </summary>
    private static string[] Goods =>
        EconomyCatalog.Default.Commodities.Select(c => c.Id).ToArray();

    public bool Open { get; private set; }
    public bool SkinsEnabled { get; set; }
    public (string Ship, string Skin)? SkinRequest { get; set; }
    public (uint Id, string Name)? NameRequest { get; set; }

    public void Toggle()
    {
        Open = !Open;
        // Clearing this lets the panel ask once more after each toggle.
        _hangarAsked = false;
        _load.Loaded();
    }

    public void Close()
    {
        Open = false;
        // Zero means no ship is being named, so closing also ends naming.
        _naming = 0;
    }

    void IFullPanel.Close(UiContext ui) => Close();
    public bool YardTab { get; private set; }

    /// <summary>Opens My Fleet, optionally on the Hangar tab.</summary>
    public void Show(bool yard)
    {
        // The yard list is reset only when the panel was closed or the tab changes, so repeating
        // Show for the open tab keeps its state.
        if (!Open || YardTab != yard)
        {
            _yardList.Reset();
        }
        Open = true;
        YardTab = yard;
        _hangarAsked = false;
        _load.Loaded();
        _yardLoad.Loaded();
        _naming = 0;
    }

    /// <summary>True while a ship is being given a name.</summary>
    public bool Naming => _naming != 0;

    public bool CancelNaming()
    {
        // Returns false, changing nothing, when no ship was being named.
        if (_naming == 0)
        {
            return false;
        }
        _naming = 0;
        return true;
    }

    public Guid NameSent { set => _nameSent = value; }

    /// <summary>The name of a body as the game client knows it, else the body as given.</summary>
    private static string BodyShown(uint system, string? body) =>
        body == null ? "" : _names is GameClient game ? game.BodyName(system, body) : body;
}
