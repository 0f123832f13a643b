using So.Audio;
using So.Contracts;
using So.Contracts.SongBans;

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
    Ban BanOf(string track, string pilot, DateTime nowUtc);
}
