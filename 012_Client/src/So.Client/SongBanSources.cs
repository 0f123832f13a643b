/*
 * Declares two internal interfaces: one gives link state, the pilot, the last receipt and report
 * sending; the other holds settings and looks up bans.
 */
using So.Audio;
using So.Contracts;

namespace So.Client;

interface ISongBanLink
{
    bool Online { get; }
    string Pilot { get; }
    CommandReceipt LastReceipt { get; }
    bool SendReport(string description, string category);
}

interface ISongBanSource
{
    AudioSettings Settings { get; set; }
    bool SaveSettings();
    SongBans.Ban? BanOf(string track, string pilot, DateTime nowUtc);
}
