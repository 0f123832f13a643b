using System;
using System.Collections.Generic;

namespace So.Sim.Logistics;

/// <summary>
/// A ship's saved state while it is held: where it was, what it had, and until when.
/// </summary>
public sealed class HeldShip
{
    public double Fuel { get; set; }
    public uint System { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Shield { get; set; }
    public double Armour { get; set; }
    public double HullPoints { get; set; }
    public long Until { get; set; }
    public long ThawsAt { get; set; }
    public uint Body { get; set; }
    /// <summary>
    /// Text and collection members default to empty rather than null, so a ship held with no hull
    /// name, goods, ore or craft still reads as empty values.
    /// </summary>
    public string Hull { get; set; } = "";
    public string Layout { get; set; } = "";
    public Dictionary<string, double> Goods { get; set; } = new Dictionary<string, double>();
    public double[] Ore { get; set; } = Array.Empty<double>();
    public List<HeldCraft> Craft { get; set; } = new List<HeldCraft>();
    public string Line { get; set; } = "";
}

/// <summary>Craft held in one socket of a held ship.</summary>
public sealed record HeldCraft(string Socket, string Craft, int Count);
