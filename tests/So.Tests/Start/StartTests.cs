using System.Text.Json;
using So.Assets;
using So.Client;
using So.Client.Gfx;
using So.Patcher;
using So.Tests.Patcher;
using StbImageSharp;

namespace So.Tests.Start;

/// <summary>The client's start, through the code <c>Program.Main</c> calls: which runner each
/// mode reaches, and the modes that draw nothing run to their result.</summary>
public class StartTests
{
    [Fact]
    public void EachModeThatDrawsNothingReachesItsRunnerAndAPlainStartGoesOnToTheWindow()
    {
        // A bad profile name ends the start before anything else runs.
        Assert.Equal(2, Program.Main(["--profile", "no spaces!"]));
        // The update check asks Velopack, which answers that a development copy is not installed.
        Assert.Equal(2, Program.RunTool(["--update-check-test", "http://127.0.0.1:9/"], null));
        // A skin with no repository to find the art in makes nothing and ends well.
        Assert.Equal(0, Program.RunTool(["--make-skin", "bi18_test", "nightfall_test"], null));
        // Anything else is the game: the window opens.
        Assert.Null(Program.RunTool(["--join", "127.0.0.1:7777", "--no-launcher"], null));
    }

    [Fact]
    public void MakeSkinWritesTheRecolouredAlbedoAndItsSkinFile()
    {
        const string hull = "bi18_test", asset = "nightfall_test";
        // A fresh folder stands in as the repository root; the finally deletes it even when an
        // assert fails.
        string root = Path.Combine(Path.GetTempPath(), "so-start-" + Guid.NewGuid().ToString("N"));
        try
        {
            string ship = Path.Combine(root, "assets_local", "ships", hull);
            Directory.CreateDirectory(Path.Combine(ship, "textures"));
            File.WriteAllText(Path.Combine(ship, hull + "_uv_template.json"),
                """{ "slots": [ { "slot": "hull", "colour": "#ff0000", "paint": "hull" } ] }""");
            // The left column is the hull slot in the template; the right column is no slot at all.
            PngWriter.WriteRgba(Path.Combine(ship, hull + "_uv_template.png"), 8, 2, Pixels(8, 2, x => x < 4 ? (255, 0, 0) : (0, 0, 255)));
            PngWriter.WriteRgba(Path.Combine(ship, "textures", hull + "_albedo.png"), 8, 2, Pixels(8, 2, _ => (128, 128, 128)));

            Assert.Equal(0, Program.RunTool(["--make-skin", hull, asset], root));

            string skin = Path.Combine(root, "assets_local", "skins", asset);
            using var meta = JsonDocument.Parse(File.ReadAllText(Path.Combine(skin, "skin.json")));
            Assert.Equal(asset, meta.RootElement.GetProperty("name").GetString());
            Assert.Equal(hull, meta.RootElement.GetProperty("hull_type").GetString());
            var painted = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(skin, "textures", hull + "_albedo.png")),
                ColorComponents.RedGreenBlueAlpha);
            var (r, g, b) = SkinRecolor.Nightfall["hull"];
            // Bytes 0..2 are pixel x = 0, in the hull column; bytes 28..30 are pixel x = 7,
            // outside every slot.
            Assert.Equal(new byte[] { r, g, b }, painted.Data[..3]);             // the hull slot wears the palette
            Assert.Equal(new byte[] { 128, 128, 128 }, painted.Data[28..31]);  // the rest keeps its paint
            // A 2048 variant of the albedo is written beside the full one.
            Assert.True(File.Exists(Path.Combine(skin, "textures", hull + "_albedo_2048.png")));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void PatchTestBringsTheContentFolderToTheSignedManifestsVersion()
    {
        using var store = new TestStore();
        // The same arguments run both patches, against the store's own public key.
        string[] args = ["--patch-test", store.Store, "--content-dir", store.Install, "--catalog-key", Convert.ToBase64String(store.PublicKey)];

        store.Publish(1, "1.0", new Dictionary<string, string> { ["assets/a.txt"] = "alpha 1", ["assets/old.txt"] = "retired" });
        // The second run installs version 2 and removes old.txt, which its manifest no longer
        // lists.
        Assert.Equal(0, Program.RunTool(args, null));
        store.Publish(2, "2.0", new Dictionary<string, string> { ["assets/a.txt"] = "alpha 2", ["assets/b.txt"] = "bravo" });
        Assert.Equal(0, Program.RunTool(args, null));

        Assert.Equal(("2.0", 2L), (InstallState.Load(store.Install).Version, InstallState.Load(store.Install).Serial));
        Assert.Equal("alpha 2", store.Installed("assets/a.txt"));
        Assert.Equal("bravo", store.Installed("assets/b.txt"));
        Assert.False(File.Exists(Path.Combine(store.Install, "assets", "old.txt")));
    }

    [Fact]
    public void PatchTestRefusesAManifestSignedWithAnotherKeyAndInstallsNothing()
    {
        using var store = new TestStore();
        // Signed with an unrelated key: the run exits with 1 and writes no file.
        store.Publish(1, "1.0", new Dictionary<string, string> { ["assets/a.txt"] = "forged" }, signWith: TestStore.NewKey().Private);

        Assert.Equal(1, Program.RunTool(["--patch-test", store.Store, "--content-dir", store.Install,
            "--catalog-key", Convert.ToBase64String(store.PublicKey)], null));
        Assert.False(File.Exists(Path.Combine(store.Install, "assets", "a.txt")));
    }

    /// <summary>
    /// Colour is chosen by column only, e.g. with w 8 pixel 9 is x 1 on the second row.
    /// </summary>
    private static byte[] Pixels(int w, int h, Func<int, (int R, int G, int B)> colour)
    {
        var rgba = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            var (r, g, b) = colour(i % w);
            (rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]) = ((byte)r, (byte)g, (byte)b, (byte)255);
        }
        return rgba;
    }
}
