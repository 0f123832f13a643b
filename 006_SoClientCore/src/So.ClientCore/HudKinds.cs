namespace So.ClientCore;

/// <summary>The colour a blast line is drawn in, calmest first.</summary>
public enum BlastTone
{
    Info, Good, Muted, Warning, Bad, Danger, Lode,
}

/// <summary>What the scan button offers for a finding (<see cref="ScanView"/>).</summary>
public enum ScanOffer
{
    Scan, Again, Complete,
}
