/*
 * Renders sky features into one contact-sheet PNG with a text notes file, and separately times
 * their GPU cost into a text report. Both entry points change the shared scene and renderer state
 * and end by putting the scene back on Sol. Every picture follows the same order: SetSystem to
 * choose the sky, SetSkyFeatures to load the packed slots, Frame to draw, then ReadBackBuffer to
 * copy the pixels. Each captured frame is shrunk into its grid cell by Blit, and the bench takes
 * its figures from the median of the GPU pass times.
 */
using System.Numerics;
using System.Text;
using Vortice.Direct3D11;
using So.Client.Gfx;
using So.Sim;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// Design-time gallery and bench for the sky features.
///
/// Gallery layout: row 1 is every shader program drawn alone against a plain
/// sky of a fixed seed. Row 2 is the sprite pass with synthetic atlases
/// standing in for the real art. From row 3 on each theme gets six systems.
/// The notes file lists what each cell shows.
///
/// Bench: the GPU cost of each program at the window size, the three dearest
/// together, and three sprite bodies, each against the same sky with none.
/// </summary>
internal static class SkyFeatureGallery
{
	/// <summary>
	/// Cells run six to a row, each 320x180 plus a 4-pixel gap, so the sheet is 6*324+4 = 1948
	/// pixels wide.
	/// </summary>
	private const int Cols = 6;
	private const int CellW = 320, CellH = 180, Gap = 4;

	private static SpaceCamera Camera(Renderer r) =>
		// A natural field of view with room around the body, so the streaks
		// and the surface are drawn fully instead of filling the disc.
		new(System.Numerics.Vector3.Zero, 2200, r.Width, r.Height, 78.0);

	/// <summary>
	/// Builds a G-class system with no bodies and the Frontier archetype, so only the id-driven sky
	/// changes from one cell to the next.
	/// </summary>
	private static SceneSystem Plain(uint id) =>
		new(id, $"sky{id}", StarClass.G, [], new Dictionary<uint, SystemBody>(),
			[], Archetype.Frontier);

	/// <summary>
	/// Draws without presenting; Measure calls Present itself, while the gallery reads the back
	/// buffer straight after this.
	/// </summary>
	private static void Frame(Renderer renderer, WorldScene scene, SpaceCamera camera)
	{
		Body[] noBodies = [];
		renderer.BeginFrame(camera.Frame(20));
		scene.Draw(renderer, camera, noBodies, 20, false);
		renderer.BeginEffects();
		scene.DrawEffects(renderer, 20, false, noBodies);
		renderer.EndFrame();
	}

	/// <summary>
	/// Places one feature at a fixed point, at the middle of its scale range, and packs it into the
	/// slot vectors the renderer takes.
	/// </summary>
	private static Vector4[] Solo(SkyFeatures.Feature f, bool sprite = false, int cell = 0)
	{
		var p = new SkyFeatures.Placed(f, 0, new Vector2(0, -0.21f),
			(f.ScaleMin + f.ScaleMax) / 2, 0.35f, 17, cell, f.Gain, sprite);
		return SkyFeatures.Pack(new("plain", [p]));
	}

	public static void Run(Renderer renderer, WorldScene scene, string output)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
		scene.SyncSky = true;
		// The star is hidden for the gallery and its previous setting is put back at the end.
		bool star = scene.ShowStar;
		scene.ShowStar = false;
		var camera = Camera(renderer);

		var solo = SkyFeatures.All.Where(f => f.HasProgram).ToList();
		int themes = Themes.Length;
		// The program cells plus one sprite cell, rounded up to whole rows; with 40 programs,
		// (41+5)/6 gives 7 rows, and the sprite cell may share the last program row.
		int fullRows = (solo.Count + 1 + Cols - 1) / Cols;  // program rows, then the one sprite row
		int rows = fullRows + themes;
		int sheetW = Cols * (CellW + Gap) + Gap, sheetH = rows * (CellH + Gap) + Gap;
		byte[] sheet = new byte[sheetW * sheetH * 4];
		// Only the alpha bytes are set to opaque here, because Blit writes just the RGB channels.
		for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
		var notes = new StringBuilder();
		int cell = 0;

		// Shrinks the current back buffer into the next cell, filling the sheet row by row from
		// the left.
		void Place(Renderer r)
		{
			(int w, int h, byte[] px) = r.ReadBackBuffer();
			Blit(sheet, sheetW, Gap + (cell % Cols) * (CellW + Gap), Gap + (cell / Cols) * (CellH + Gap),
				px, w, h);
			cell++;
		}

		// Row 1: every program on its own.
		scene.SetSystem(renderer, Plain(4242), "plain");
		notes.AppendLine("Solo features (shader programs), plain sky of system 4242:");
		foreach (var f in solo)
		{
			renderer.SetSkyFeatures(Solo(f), null);
			Frame(renderer, scene, camera);
			// Only these listed ids are also saved as full-size images.
			if (f.Id is 5 or 11 or 26 or 45 or 47)
			{
				(int sw, int sh, byte[] sp) = renderer.ReadBackBuffer();
				PngWriter.WriteRgba(Path.ChangeExtension(output, null) + $"_full_{f.Id}.png", sw, sh, sp);
			}
			Place(renderer);
			notes.AppendLine($"  {cell,2}: #{f.Id} {f.Name} ({f.Tier}), scale {(f.ScaleMin + f.ScaleMax) / 2f:0.00}");
		}

		// Row 2: the sprite pass against synthetic atlases. Only the pass is
		// real here; the pictures are stand-ins.
		var atlases = Synthetic(renderer);
		var galaxy = SkyFeatures.Get(1)!;
		var nebula = SkyFeatures.Get(18)!;
		// Only the first nine packed vectors are copied; Array.Copy throws if Pack returns fewer
		// than nine.
		Vector4[] both = new Vector4[9];
		{
			var p1 = new SkyFeatures.Placed(galaxy, 0, new(-0.12f, -0.21f), 0.12f, 0.5f, 0, 0, 1, true);
			var p2 = new SkyFeatures.Placed(nebula, 1, new(0.14f, -0.21f), 0.1f, 0.2f, 0, 6, 1, true);
			Array.Copy(SkyFeatures.Pack(new("plain", [p1, p2])), both, 9);
		}
		renderer.SetSkyFeatures(both, atlases);
		Frame(renderer, scene, camera);
		Place(renderer);
		notes.AppendLine($"  {cell,2}: sprite pass check on synthetic atlases (a bright cell and a density cell), not art");
		// Clears the overrides so the theme rows show only what the scene picks for itself.
		renderer.SetSkyFeatures([], null);

		// Row 3 starts a fresh row.
		while (cell % Cols != 0) cell++;

		// Rows 3..3+themes-1: themes, six system ids each.
		for (int t = 0; t < themes; t++)
		{
			notes.AppendLine($"Row {fullRows + t + 1}: {Themes[t]}");
			for (int j = 0; j < 6; j++)
			{
				// Each theme gets ids spaced 11 apart, shifted by three per theme; theme 1, system
				// 2 gives 9000+22+3 = 9025.
				uint id = (uint)(9000 + j * 11 + t * 3);
				scene.SetSystem(renderer, Plain(id), Themes[t]);
				Frame(renderer, scene, camera);
				// A full-size sky is also saved for the third system of themes 1 to 3.
				if (j == 2 && t is >= 1 and <= 3)
				{
					(int sw, int sh, byte[] sp) = renderer.ReadBackBuffer();
					PngWriter.WriteRgba(Path.ChangeExtension(output, null) + $"_fullsky_{t}_{j}.png", sw, sh, sp);
				}
				Place(renderer);
				// The scene's pick for this system, read after SetSystem and the frame, is listed
				// in the notes.
				var pick = scene.SkyFeaturePick;
				notes.AppendLine($"  {j + 1} id {id}: " + (pick.Placed.Length == 0 ? "none" :
					string.Join(", ", pick.Placed.Select(p => $"#{p.Feature.Id} {p.Feature.Name} ({p.Feature.Tier})"))));
			}
		}

		PngWriter.WriteRgba(output, sheetW, sheetH, sheet);
		File.WriteAllText(Path.ChangeExtension(output, ".txt"), notes.ToString());
		scene.ShowStar = star;
		scene.SetSystem(renderer, SceneSystem.Sol);
		Console.WriteLine($"Sky features gallery: {solo.Count} programs, sprite check, " +
			$"{themes} theme rows -> {output}");
	}

	/// <summary>
	/// Builds four 512x512 textures, each split into a 4x4 grid of 128-pixel cells, with u and v
	/// mapping each cell to the range -1 to 1. Cell 6 of atlas 2 is a flat disc that fades out past
	/// radius 0.55. Every other cell is a two-armed spiral under a Gaussian falloff.
	/// </summary>
	private static ID3D11ShaderResourceView[] Synthetic(Renderer renderer)
	{
		var atlases = new ID3D11ShaderResourceView[4];
		for (int t = 0; t < 4; t++)
		{
			var px = new byte[512 * 512 * 4];
			for (int row = 0; row < 512; row++)
			for (int col = 0; col < 512; col++)
			{
				float u = ((col % 128) + 0.5f) / 128 * 2 - 1, v = ((row % 128) + 0.5f) / 128 * 2 - 1;
				int cell = (row / 128) * 4 + (col / 128);
				float r = MathF.Sqrt(u * u + v * v);
				float cov;
				// The disc gives 1 at the centre, 0.725 at r=0.55 and 0 by r=0.8 (1-0.25*4).
				if (t == 2 && cell == 6) cov = r < 0.55f ? 1 - r * 0.5f : MathF.Max(0, 1 - (r - 0.55f) * 4);
				else
				{
					float arm = 0.5f + 0.5f * MathF.Cos(MathF.Atan2(v, u) * 2 + r * 9);
					// At the centre r is 0, so cov is 0.9*(0.5+0.5*arm), which lies between 0.45
					// and 0.9.
					cov = MathF.Exp(-r * r * 5) * (0.5f + 0.5f * arm) * 0.9f;
				}
				int at = (row * 512 + col) * 4;
				px[at]     = (byte)(cov * 255 * 0.95f);
				px[at + 1] = (byte)(cov * 255 * 0.9f);
				px[at + 2] = (byte)(cov * 255);
				px[at + 3] = 255;
			}
			atlases[t] = renderer.Textures.FromPixels($"synthatlas:{t}", 512, 512, px, true)!;
		}
		return atlases;
	}

	/// <summary>
	/// Turns off VSync and turns on GPU timing so frame times come out unthrottled; it leaves them
	/// that way when it returns. Every cost is reported against the first measurement, taken with
	/// no features.
	/// </summary>
	public static void Bench(Renderer renderer, WorldScene scene, string output)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
		scene.SyncSky = true;
		scene.ShowStar = true;
		renderer.VSync = false;
		renderer.GpuTiming = true;
		var camera = Camera(renderer);
		scene.SetSystem(renderer, Plain(4242), "plain");

		var b = new StringBuilder();
		b.AppendLine($"Sky feature GPU cost at {renderer.Width}x{renderer.Height}, adapter {renderer.AdapterSummary()}");
		b.AppendLine("Median of 60 frames after 12 warm-up frames; backdrop = the backdrop pass alone, " +
			"frame = BeginFrame to Present.");
		b.AppendLine();

		(double baseBack, double baseFrame) = Measure([], null, renderer, scene, camera);
		b.AppendLine($"{"no features",-52} backdrop {baseBack,6:0.000} ms   frame {baseFrame,6:0.000} ms");

		// Solo cost of every program at the size the placer grew it to.
		var dear = new List<(SkyFeatures.Feature F, double Ms)>();
		foreach (var f in SkyFeatures.All.Where(f => f.HasProgram))
		{
			(double back, double frameMs) = Measure(Solo(f), null, renderer, scene, camera);
			// The cost of a program is its backdrop time minus the baseline with no features.
			dear.Add((f, back - baseBack));
			b.AppendLine($"{$"#{f.Id} {f.Name}",-52} backdrop {back,6:0.000} ms   (+{back - baseBack,6:0.000})   frame {frameMs,6:0.000} ms");
		}

		// The three dearest appearing together, spaced around the disc, at
		// their largest size.
		var top = dear.OrderByDescending(c => c.Ms).Take(3).Select(c => c.F).ToArray();
		var three = new Vector4[9];
		for (int s = 0; s < 3; s++)
		{
			var f = top[s];
			var p = new SkyFeatures.Placed(f, s, new Vector2(-0.25f + s * 0.25f, -0.21f),
				f.ScaleMax, 0.35f, 17, 0, f.Gain, false);
			// Each feature's three packed vectors go into slots s*3 to s*3+2, so the three share
			// one slot array.
			Array.Copy(SkyFeatures.Pack(new("plain", [p])), s * 3, three, s * 3, 3);
		}
		(double backThree, double msThree) = Measure(three, null, renderer, scene, camera);
		b.AppendLine();
		b.AppendLine($"{$"three dearest together ({string.Join(", ", top.Select(f => "#" + f.Id))}) at their largest",-52} backdrop " +
			$"{backThree,6:0.000} ms   (+{backThree - baseBack,6:0.000})   frame {msThree,6:0.000} ms");

		// Three sprite bodies on the plain sky against the synthetic atlases.
		var atlases = Synthetic(renderer);
		var galaxy = SkyFeatures.Get(1)!;
		var sprites = SkyFeatures.Pack(new("plain", [
			new SkyFeatures.Placed(galaxy, 0, new(-0.2f, -0.21f), 0.13f, 0.3f, 0, 0, 1, true),
			new SkyFeatures.Placed(SkyFeatures.Get(17)!, 1, new(0.05f, -0.21f), 0.18f, 0.1f, 0, 4, 1, true),
			new SkyFeatures.Placed(SkyFeatures.Get(33)!, 2, new(0.28f, -0.21f), 0.14f, 0f, 0, 12, 1, true)]));
		(double backSprites, double msSprites) = Measure(sprites, atlases, renderer, scene, camera);
		b.AppendLine($"{"three sprites (synthetic 512 px atlases)",-52} backdrop {backSprites,6:0.000} ms   (+{backSprites - baseBack,6:0.000})   frame {msSprites,6:0.000} ms");
		b.AppendLine();
		b.AppendLine("Budget (scope 3.5): sky features at most 0.3 ms at 4K on the reference GPU.");
		File.WriteAllText(output, b.ToString());
		Console.Write(b.ToString());
		scene.SetSystem(renderer, SceneSystem.Sol);
	}

	/// <summary>
	/// Sorts the list in place and returns the upper middle for even counts; for 60 samples that is
	/// index 30. An empty list gives NaN.
	/// </summary>
	private static double Median(List<double> v)
	{
		if (v.Count == 0) return double.NaN;
		v.Sort();
		return v[v.Count / 2];
	}

	private static readonly string[] Themes = ["plain", "dusty", "veilfall", "furnace", "lattice", "reef"];

	/// <summary>
	/// Runs 72 presented frames and drops the first 12 as warm-up. A frame is sampled only when a
	/// "backdrop" pass was timed and the whole-frame time is a number.
	/// </summary>
	private static (double backdropMs, double frameMs) Measure(Vector4[] slots,
		ID3D11ShaderResourceView[]? atlases, Renderer renderer, WorldScene scene, SpaceCamera camera)
	{
		renderer.SetSkyFeatures(slots, atlases);
		var backs = new List<double>();
		var frames = new List<double>();
		for (int f = 0; f < 72; f++)
		{
			Frame(renderer, scene, camera);
			renderer.Present();
			if (f >= 12)
			{
				var back = renderer.LastGpuPasses.FirstOrDefault(p => p.Name == "backdrop");
				if (back.Name != null && !double.IsNaN(renderer.LastGpuMs))
				{
					backs.Add(back.Ms);
					frames.Add(renderer.LastGpuMs);
				}
			}
		}
		return (Median(backs), Median(frames));
	}

	/// <summary>
	/// Box-filters the source down to one cell, averaging the source pixels that land on each cell
	/// pixel. With a 1920-wide source, each cell column averages 6 source columns. Math.Max keeps
	/// at least one pixel when the source is smaller than the cell, so n is never zero.
	/// </summary>
	private static void Blit(byte[] sheet, int sheetW, int x0, int y0, byte[] src, int w, int h)
	{
		for (int row = 0; row < CellH; row++)
			for (int col = 0; col < CellW; col++)
			{
				int c0 = col * w / CellW, c1 = Math.Max(c0 + 1, (col + 1) * w / CellW);
				int r0 = row * h / CellH, r1 = Math.Max(r0 + 1, (row + 1) * h / CellH);
				int sr = 0, sg = 0, sb = 0, n = 0;
				for (int y = r0; y < r1; y++)
					for (int x = c0; x < c1; x++)
					{
						int at = (y * w + x) * 4;
						sr += src[at]; sg += src[at + 1]; sb += src[at + 2]; n++;
					}
				int d = ((y0 + row) * sheetW + x0 + col) * 4;
				sheet[d] = (byte)(sr / n);
				sheet[d + 1] = (byte)(sg / n);
				sheet[d + 2] = (byte)(sb / n);
			}
	}
}
