using System.Security.Cryptography;
using So.Catalog;

namespace So.Tests.Catalog;

public class CatalogTests
{
    /// <summary>
    /// Writes four catalogue files to a fresh folder, builds the set from their names and bytes,
    /// then deletes the folder. The tests read the files after the folder is gone, so the set must
    /// hold the bytes itself.
    /// </summary>
    private static CatalogFiles Written(long serial, string hulls = "{\"hulls\":[]}")
    {
        // A new GUID per call keeps concurrent calls from sharing a folder.
        var dir = Path.Combine(Path.GetTempPath(), "so-catalog-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "hulls.json"), hulls);
            File.WriteAllText(Path.Combine(dir, "encounters.json"), "{\"version\":1}");
            File.WriteAllText(Path.Combine(dir, "encounters_scout.json"), "{\"version\":2}");
            File.WriteAllText(Path.Combine(dir, "skills.json"), "{}");
            // Directory.GetFiles gives no fixed order, yet Names is expected sorted ordinally,
            // where '.' comes before '_'.
            return CatalogFiles.Create(serial, dir, Directory.GetFiles(dir)
                .Select(f => new KeyValuePair<string, byte[]>(Path.GetFileName(f), File.ReadAllBytes(f))));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ASetMadeFromWrittenFilesServesThemByName()
    {
        var files = Written(7);

        Assert.Equal(["encounters.json", "encounters_scout.json", "hulls.json", "skills.json"], files.Names);
        Assert.True(files.Has("hulls.json"));
        Assert.Equal("{\"hulls\":[]}", files.Text("hulls.json"));
        using (var reader = new StreamReader(files.Open("encounters.json")))
            Assert.Equal("{\"version\":1}", reader.ReadToEnd());
        Assert.Equal(["encounters.json", "encounters_scout.json"], files.Matching("encounters", ".json"));
        Assert.Throws<FileNotFoundException>(() => files.Open("modules.json"));

        var set = CatalogSet.From(files);
        Assert.Equal(7, set.Serial);
        // 32 lowercase hex digits, that is 128 bits.
        Assert.Matches("^[0-9a-f]{32}$", set.Hash);
        // The hash follows the bytes, not the serial: serials 7 and 8 over the same files hash
        // alike, while one changed byte in hulls.json changes it.
        Assert.Equal(files.Hash, Written(8).Hash);
        Assert.NotEqual(files.Hash, Written(7, "{\"hulls\":[1]}").Hash);
        // A name that climbs out of the folder with ".." is refused.
        Assert.Throws<ArgumentException>(() => CatalogFiles.Create(1, "test",
            [new KeyValuePair<string, byte[]>("../hulls.json", [])]));
    }

    private sealed class Parsed(string hulls, CatalogSet current)
    {
        public string Hulls { get; } = hulls;
        public CatalogSet Current { get; } = current;
    }

    private static int _parses;
    /// <summary>
    /// The counter is static and outlives one test, so each test measures the difference from its
    /// own starting value.
    /// </summary>
    private static readonly CatalogPart<Parsed> Part = new("test_hulls", set =>
    {
        Interlocked.Increment(ref _parses);
        // Takes the set in use while parsing, to show the set being parsed is the current one.
        return new Parsed(set.Files.Text("hulls.json"), CatalogSet.Current);
    });

    [Fact]
    public void ARegisteredPartParsesOncePerSetWithThatSetInUse()
    {
        var first = CatalogSet.From(Written(1));
        var second = CatalogSet.From(Written(2, "{\"hulls\":[2]}"));
        var before = _parses;

        Assert.False(first.Has(Part));
        var parsed = first.Get(Part);
        Assert.Same(parsed, first.Get(Part));
        Assert.True(first.Has(Part));
        Assert.Same(first, parsed.Current);
        // A second Get on the same set answered from its cache without parsing again.
        Assert.Equal(1, _parses - before);

        Assert.Equal("{\"hulls\":[2]}", second.Get(Part).Hulls);
        // Another set parses again and gets its own hulls.
        Assert.Equal(2, _parses - before);
    }

    [Fact]
    public void UseScopesASetToTheThreadAndRestoresThePreviousOne()
    {
        var outer = CatalogSet.From(Written(1));
        var inner = CatalogSet.From(Written(2));

        using (CatalogSet.Use(outer))
        {
            using (CatalogSet.Use(inner))
            {
                Assert.Same(inner, CatalogSet.Current);
                // Starts as the inner set, so a null afterwards proves the other thread read null.
                CatalogSet? seen = inner;
                var other = new Thread(() => seen = CatalogSet.Scoped);
                other.Start();
                other.Join();
                Assert.Null(seen);
            }
            Assert.Same(outer, CatalogSet.Current);
        }
        // With both scopes left, nothing is scoped on this thread.
        Assert.Null(CatalogSet.Scoped);
    }

    /// <summary>
    /// A header that Validate accepts: each file's length and lowercase SHA-256 hex (64 digits),
    /// and the schema written for each name.
    /// </summary>
    private static CatalogHeader Header(CatalogFiles files)
    {
        var header = new CatalogHeader { Serial = files.Serial, Parent = files.Serial - 1, Hash = files.Hash, Art = ["ships/scout.png"] };
        foreach (var name in files.Names)
        {
            var bytes = files.Bytes(name);
            header.Files[name] = new CatalogFileEntry(bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes.Span)));
            header.Schema[name] = CatalogSchema.Writes(name);
        }
        return header;
    }

    [Theory]
    [InlineData("name")]
    [InlineData("hash")]
    [InlineData("schema")]
    [InlineData("art")]
    public void ValidateRefusesABadHeader(string fault)
    {
        var header = Header(Written(3));
        // The untouched header must pass first, so the later throw comes from the one fault alone.
        header.Validate();

        switch (fault)
        {
            case "name":
                // A name differing from an existing one only in case, given a schema entry too so
                // that the name alone is wrong.
                header.Files["Hulls.json"] = header.Files["hulls.json"];
                header.Schema["Hulls.json"] = 1;
                break;
            case "hash": header.Hash = header.Hash.ToUpperInvariant(); break;
            // A schema one above what the reader takes.
            case "schema": header.Schema["skills.json"] = CatalogSchema.Reads("skills.json") + 1; break;
            // An art path that climbs out through "..".
            case "art": header.Art = ["ships/../../escape.png"]; break;
        }
        Assert.Throws<FormatException>(header.Validate);
    }
}
