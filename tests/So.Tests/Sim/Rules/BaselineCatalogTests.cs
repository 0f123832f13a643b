using System.Text;
using So.Catalog;
using So.Sim;

namespace So.Tests.Sim.Rules;

public class BaselineCatalogTests
{
    [Fact]
    public void TheBaselineLoadsWithoutAPathAndPassesItsCheck()
    {
        // The active baseline needs no path, and every required file must be in it.
        var files = CatalogFiles.Active;
        Assert.All(CatalogSchema.Required, name => Assert.True(files.Has(name), name));
        Assert.Empty(CatalogCheck.Run(CatalogSet.From(files)));
        var set = SimCatalogs.Load(CatalogSet.From(files));
        // Loading keeps the very same files instance, not a copy.
        Assert.Same(files, set.Files);
    }

    [Fact]
    public void TheCheckReportsAFileThatBreaksARule()
    {
        var files = CatalogFiles.Active;
        // Only hulls.json changes. The courier's factory weapon becomes a cargo pod, and every
        // other file is copied byte for byte.
        byte[] Bytes(string name) => name != "hulls.json" ? files.Bytes(name).ToArray()
            : Encoding.UTF8.GetBytes(files.Text(name).Replace(
                "{ \"socket\": \"weapon\", \"module\": \"core:module/laser_turret_s\" }",
                "{ \"socket\": \"weapon\", \"module\": \"core:module/cargo_pod_s\" }"));
        var broken = CatalogFiles.Create(1, "test", files.Names.Select(n => new KeyValuePair<string, byte[]>(n, Bytes(n))));
        var errors = CatalogCheck.Run(CatalogSet.From(broken));
        Assert.Contains(errors, e => e.StartsWith("hulls.json: core:hull/sol_courier: the factory fit does not fit", StringComparison.Ordinal));

        // Dropping one file yields exactly one "missing" error, with no follow-on errors from the
        // rest.
        var missing = CatalogFiles.Create(2, "test", files.Names.Where(n => n != "voices.json")
            .Select(n => new KeyValuePair<string, byte[]>(n, files.Bytes(n).ToArray())));
        Assert.Equal(["voices.json: missing"], CatalogCheck.Run(CatalogSet.From(missing)));
    }
}
