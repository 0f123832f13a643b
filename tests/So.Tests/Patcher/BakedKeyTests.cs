using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using So.Client;

namespace So.Tests.Patcher;

/// <summary>The content key a build bakes into So.Patcher (<c>-p:SoContentKey=...</c>), read by
/// <c>SignedCatalog.BakedPublicKey</c> when the start is given no <c>--catalog-key</c>.</summary>
public class BakedKeyTests
{
    /// <summary>The client's start with So.Patcher swapped for another build of it; everything else is
    /// this test run's own.</summary>
    sealed class WithPatcher(string patcher) : AssemblyLoadContext(isCollectible: true)
    {
        protected override Assembly? Load(AssemblyName name) => name.Name == "So.Patcher" ? LoadFromAssemblyPath(patcher) : null;
    }

    [Fact]
    public void AKeySetAtBuildTimeVerifiesTheStoreWithNoCatalogKey()
    {
        using var store = new TestStore();
        store.Publish(1, "1.0", new Dictionary<string, string> { ["assets/a.txt"] = "alpha" });
        string[] args = ["--patch-test", store.Store, "--content-dir", store.Install];

        // This test run's build was given no key: nothing is trusted.
        Assert.Equal(1, Program.RunTool(args, null));
        Assert.False(File.Exists(Path.Combine(store.Install, "assets", "a.txt")));

        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "So.slnx")))
            root = Path.GetDirectoryName(root)!;
        string artifacts = Path.Combine(store.Root, "build");
        var build = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            ["build", Path.Combine(root, "001_SoPatcher", "So.Patcher.csproj"), "--artifacts-path", artifacts,
             "-p:SoContentKey=" + Convert.ToBase64String(store.PublicKey), "-nodeReuse:false", "--disable-build-servers"])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        // The build in the test run's environment would be steered by the test run's own MSBuild.
        foreach (string name in build.Environment.Keys.Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
            build.Environment.Remove(name);
        using (var dotnet = Process.Start(build)!)
        {
            var output = dotnet.StandardOutput.ReadToEndAsync();
            dotnet.StandardError.ReadToEnd();
            dotnet.WaitForExit();
            Assert.True(dotnet.ExitCode == 0, output.Result);
        }
        string patcher = Directory.GetFiles(Path.Combine(artifacts, "bin"), "So.Patcher.dll", SearchOption.AllDirectories).Single();

        var context = new WithPatcher(patcher);
        try
        {
            var start = context.LoadFromAssemblyPath(typeof(Program).Assembly.Location).GetType(typeof(Program).FullName!)!
                .GetMethod(nameof(Program.RunTool), BindingFlags.Static | BindingFlags.NonPublic)!;
            Assert.Equal(0, start.Invoke(null, [args, null]));
        }
        finally
        {
            context.Unload();
        }
        Assert.Equal("alpha", store.Installed("assets/a.txt"));
    }
}
