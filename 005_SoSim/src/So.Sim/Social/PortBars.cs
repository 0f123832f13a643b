using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using So.Sim.Competitions;
using So.Sim.Economy;
using So.Sim.Logistics;

namespace So.Sim.Social;

/// <summary>A port's betting joint: its kind and when it opens.</summary>
public sealed record BarSite
{
    public BarKind Kind { get; init; } = BarKind.Sol;
    /// <summary>
    /// Standing admits a joint only once now reaches this instant, so a joint still being built
    /// cannot be entered.
    /// </summary>
    public double ReadyAt { get; init; }
}

/// <summary>A round's card: its entrants, chalked odds (x1000) and the
/// chances the book actually runs.</summary>
public sealed record BarRound(long Round, string Book, int[] Entrants, long[] OddsMilli, double[] Chances);

/// <summary>
/// The betting joints at ports: which ports hold one, what kind of joint
/// it is, the seeded card each round, its resolution and payout, and the
/// joint's text loaded from the embedded <c>port_bars.json</c>. Pirate
/// ports always hold one and rig the favourite's chance down.
/// </summary>
public static class PortBars
{
    /// <summary>Round length in seconds.</summary>
    public const long RoundSeconds=900;

    /// <summary>A joint's build cost in credits.</summary>
    public const long BuildCredits=250_000;

    /// <summary>The build time in days.</summary>
    public const double BuildDays=1;

    /// <summary>The share of her chance a rigged book's favourite keeps.</summary>
    public const double PitRig=0.6;

    public const long StoryPrice=2500;

    public static bool Rolls(MarketClass cls,string faction,uint system,uint body)
    {
        // Checked before the class test, so a pirate book holds a joint at any market class.
        if (Factions.IsPirateBook(faction)) return true;
        if (cls<MarketClass.Port) return false;
        var chance=Chance(cls,faction);
        if (chance>=1.0) return true;
        // The system sits in the high 32 bits and the body in the low, so each port gets its own
        // fixed draw and the answer never changes between calls.
        return new SplitMix(SplitMix.Mix(0x42415250UL,((ulong)system<<32)|body,0))
            .NextDouble()<chance;
    }

    /// <summary>The chance a port holds a joint: none below a port,
    /// always at a pirate port or a capital, otherwise by faction —
    /// the lower figure at a plain port, the higher at a hub.</summary>
    public static double Chance(MarketClass cls,string faction)
    {
        if (cls<MarketClass.Port) return 0;
        if (IsPirate(faction)||cls==MarketClass.Capital) return 1.0;
        // Faction names match exactly; any faction not listed gets 0.40 at a port and 0.65 at a
        // hub.
        var (port,hub)=faction switch
        {
            "sol" or "league" or "independent" => (0.50,0.75),
            "ai" => (0.35,0.60), "organic" => (0.45,0.70),
            _ => (0.40,0.65),
        };
        return cls==MarketClass.Hub ? hub : port;
    }

    /// <summary>The kind of joint a faction's port runs.</summary>
    public static BarKind KindFor(string faction)=>faction switch
    {
        "ai"=>BarKind.Calcine,
        "organic"=>BarKind.Ossari,
        "hush"=>BarKind.Hush,
        _ when IsPirate(faction)=>BarKind.Pit,
        _=>BarKind.Sol,
    };

    static bool IsPirate(string faction) => Factions.IsPirateBook(faction);

    /// <summary>The kind of joint a route origin runs.</summary>
    public static BarKind KindForOrigin(string origin)=>origin switch
    {
        "ai"=>BarKind.Calcine,
        "organic"=>BarKind.Ossari,
        _=>BarKind.Sol,
    };

    /// <summary>Whether a joint can be entered at this instant: it
    /// exists and is ready.</summary>
    public static bool Standing(BarSite? site,double now) =>
        site is not null && site.ReadyAt<=now;

    /// <summary>The round a second belongs to (floor for negatives).</summary>
    public static long RoundAt(long unix)
    {
        // DivRem truncates toward zero, so a negative remainder steps the quotient down one. For
        // example, −1 gives round −1 rather than 0, and 1799 gives round 1.
        var q=Math.DivRem(unix,RoundSeconds,out var r);
        return q-(r<0 ? 1 : 0);
    }

    /// <summary>A round's card: up to four distinct entrants, chalked
    /// odds at 90% of fair, and rigged chances where the kind's book
    /// is rigged.</summary>
    public static BarRound Card(BarKind kind,uint system,uint body,long round)
    {
        var skin=Skin(kind);
        var book=Data.Books[skin.Book].Entrants;
        // Kind, port and round all feed the seed, so a joint shows the same card to every caller
        // for a given round.
        var rng=new SplitMix(SplitMix.Mix(0x42415243UL^(ulong)kind,
            ((ulong)system<<32)|body,(ulong)round));
        var picks=new List<int>(4);
        // The count is capped at the book's size so the loop can end; repeated indexes are simply
        // drawn again.
        while (picks.Count<Math.Min(4,book.Length))
        {
            var i=(int)(rng.Next()%(ulong)book.Length);
            if (!picks.Contains(i)) picks.Add(i);
        }
        // Weights lie in [1, 3.5), so no entrant is more than 3.5 times as likely as another;
        // after dividing by the total, shown sums to 1.
        var weights=picks.Select(_ => 1.0+2.5*rng.NextDouble()).ToArray();
        var total=weights.Sum();
        var shown=weights.Select(w => w/total).ToArray();
        // Worked example: a shown chance of 0.25 gives 0.9 / 0.25 = 3.6, chalked as 3600.
        var odds=shown.Select(p => (long)Math.Floor(0.9/p*1000.0)).ToArray();
        // Odds always come from the shown chances and only the resolving chances are rigged, so
        // payouts never reflect the rig.
        var chances=skin.Rigged ? Rig(shown) : shown;
        return new(round,skin.Book,picks.ToArray(),odds,chances);
    }

    /// <summary>The rigged chances: the favourite keeps
    /// <see cref="PitRig" /> of her chalked chance, and what she loses
    /// moves to the others in proportion to their chances.</summary>
    public static double[] Rig(double[] shown)
    {
        // On a tie, the first maximum is the favourite.
        int fav=Array.IndexOf(shown,shown.Max());
        // The lost share is the complement of PitRig's 0.6, so the rigged chances still sum to 1.
        // Worked example: [0.4, 0.3, 0.3] becomes [0.24, 0.38, 0.38].
        var lost=shown[fav]*0.4;
        var rest=1-shown[fav];
        // When the favourite holds all the chance, rest is 0 and the others get 0 rather than a
        // 0/0 NaN.
        return shown.Select((p,i) => i==fav ? p*PitRig
            : rest<=0 ? 0 : p+lost*p/rest).ToArray();
    }

    /// <summary>The resolution: the round's roll names the winning
    /// entrant.</summary>
    public static int Resolve(BarRound card,ulong seed)
    {
        var rng=new SplitMix(SplitMix.Mix(seed,(ulong)card.Round,0x4F5554UL));
        var roll=rng.NextDouble();
        double acc=0;
        for (int i=0;i<card.Chances.Length;i++)
        {
            acc+=card.Chances[i];
            if (roll<acc) return i;
        }
        // If rounding leaves the running sum just short of the roll, the last entrant wins.
        return card.Chances.Length-1;
    }

    /// <summary>An entry's payout: the stake times the chalked odds
    /// (x1000) when the pick is the winner; nothing otherwise.</summary>
    public static long Payout(BarRound card,int pick,int winner,long stake)=>
        pick==winner && pick>=0 && pick<card.OddsMilli.Length
            ? stake*card.OddsMilli[pick]/1000 : 0;

    /// <summary>An actor's remaining stake room: the tier's cap less
    /// what it staked over the trailing day.</summary>
    public static long Room(RacingRecord r,int tier,long unix) =>
        Math.Max(0,Racing.CapFor(tier)-(r?.StakedSince(unix-86400)??0));

    /// <summary>
    /// Case-insensitive matching applies to property names only. Dictionary keys such as kind names
    /// stay exact, so "Sol" must match the file's casing.
    /// </summary>
    static readonly JsonSerializerOptions Options=new()
    {
        PropertyNameCaseInsensitive=true,
        ReadCommentHandling=JsonCommentHandling.Skip,
    };

    static FileShape? _data;

    /// <summary>
    /// Loaded on first access. A failed load throws from that access and leaves _data null, so the
    /// next access tries again.
    /// </summary>
    public static FileShape Data => _data ??= Load();

    /// <summary>One kind's skin.</summary>
    public static SkinData Skin(BarKind kind) =>
        Data.Kinds[kind==BarKind.Sol ? "Sol" : kind.ToString()];

    /// <summary>One book entrant; null when out of range.</summary>
    public static Entrant? EntrantOf(string book,int index)=>
        Data.Books.TryGetValue(book,out var b) && index>=0 && index<b.Entrants.Length
            ? b.Entrants[index] : null;

    /// <summary>The back-room's job list, parsed to the enum.</summary>
    public static IReadOnlyList<JobKind> JobKinds(BarKind kind)=>
        Skin(kind).Jobs.Select(j => Enum.Parse<JobKind>(j)).ToArray();

    static FileShape Load()
    {
        // The resource name is the assembly's default namespace plus folder and file name, so
        // moving or renaming the file changes it.
        using var stream=Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("So.Sim.Social.port_bars.json")
            ?? throw new InvalidOperationException("port_bars.json is not embedded");
        var f=JsonSerializer.Deserialize<FileShape>(stream,Options)
            ?? throw new FormatException("port_bars.json is empty");
        // Every problem is gathered before throwing, so one exception lists them all.
        var problems=Validate(f);
        if (problems.Count>0)
            throw new FormatException("port_bars.json: "+string.Join("; ",problems));
        return f;
    }

    public static List<string> Validate(FileShape f)
    {
        var problems=new List<string>();
        // The Sol skin is not checked here; every other kind must have a skin.
        foreach (var kind in Enum.GetValues<BarKind>().Where(k => k!=BarKind.Sol))
        {
            if (!f.Kinds.TryGetValue(kind.ToString(),out var skin))
            {
                problems.Add($"no skin {kind}");
                continue;
            }
            if (skin.Name.Length==0 || skin.BookName.Length==0
                || skin.Greeting.Length==0 || skin.Givers.Length==0)
                problems.Add($"{kind}: name, book name, greeting and givers are required");
            // Card draws four distinct entrants, which needs at least four in the book.
            if (!f.Books.TryGetValue(skin.Book,out var book) || book.Entrants.Length<4)
                problems.Add($"{kind}: book '{skin.Book}' needs four entrants or more");
            if (skin.Jobs.Length==0 || skin.Jobs.Any(j => !Enum.TryParse<JobKind>(j,out _)))
                problems.Add($"{kind}: back-room kinds must be job kinds");
        }
        foreach (var (bookName,book) in f.Books)
            foreach (var e in book.Entrants)
            {
                // An empty name fails the entrant. A picture key must be two or three
                // colon-separated parts led by face, fauna, species or character.
                var pic=string.IsNullOrEmpty(e.Name) ? null : e.Picture.Split(':');
                if (pic is null || pic.Length is not (2 or 3)
                    || pic[0] is not ("face" or "fauna" or "species" or "character"))
                    problems.Add($"{bookName}: entrant '{e.Name}' needs a name and a picture key");
            }
        if (!f.Brokers.ContainsKey("plain") || !f.Brokers.ContainsKey("gantry"))
            problems.Add("brokers: plain and gantry lines are required");
        if (f.Remembered.Length == 0 || f.Remembered.Any(r => !r.Contains("{pilot}"))
            || f.Quiet.Length == 0)
            problems.Add("remembered lines name {pilot}; quiet is required");
        return problems;
    }

    /// <summary>The rumour prices the broker sells at: petty, dear,
    /// colossal.</summary>
    public static readonly long[] RumourPrices={150,900,4_000};

    // ---- the joint's text (card, broker and backroom) ----

    public sealed class SkinData
    {
        public string Name { get; set; } = "";
        public string Book { get; set; } = "";
        public string BookName { get; set; } = "";
        public bool Rigged { get; set; }
        public string[] Greeting { get; set; } = [];
        public string[] Jobs { get; set; } = [];
        public string[] Givers { get; set; } = [];
    }

    public sealed class Entrant
    {
        public string Name { get; set; } = "";
        public string Picture { get; set; } = "";
    }

    public sealed class BookData
    {
        public string Event { get; set; } = "";
        public Entrant[] Entrants { get; set; } = [];
    }

    public sealed class FileShape
    {
        public Dictionary<string,SkinData> Kinds { get; set; }
            =new(StringComparer.Ordinal);
        public Dictionary<string,BookData> Books { get; set; }
            =new(StringComparer.Ordinal);
        public Dictionary<string,string[]> Brokers { get; set; }
            =new(StringComparer.Ordinal);
        public string[] Remembered { get; set; } = [];
        public string Quiet { get; set; } = "";
    }
}
