using So.ClientCore;
using So.Sim;
using So.Sim.Encounters;
using So.UI;

namespace So.Client;

/// <summary>The minor happenings (<see cref="Happenings"/>): a light, a knock, a
/// breath of gas, a buoy, a flicker at the edges of the screen, a word. They play
/// near the pilot while flying.</summary>
internal sealed class SmallHappenings
{
    long _lastStart = long.MinValue;
    double _lastShownAt = double.NegativeInfinity;
    HappeningAt? _playing;
    double _playedAt;
    int _sounds;

    /// <summary>The section playing now (for tests), or null.</summary>
    public Happening? Playing => _playing?.What;

    /// <summary>Steps the small happenings and puts the running one on screen.
    /// Returns the one that just began in words the HUD can speak, or null.</summary>
    public string? Step(UiContext ui, GameClient online, double now, long unix)
    {
        // Leaving flight drops the running happening, so nothing from it plays or draws once
        // flying resumes.
        if (!online.Flying) { _playing = null; return null; }
        string? say = null;
        var region = EncounterRegions.Of(online.Galaxy, online.SystemId);
        var h = Happenings.At(online.SystemId, region, unix);
        // A happening starts only if it differs from the last one started and at least 3600
        // seconds have passed since one was shown. The MinValue and negative-infinity starting
        // values let the first one through.
        if (h is { } hh
            && hh.Start != _lastStart && now - _lastShownAt >= 3600)
        {
            (_lastStart, _lastShownAt, _playing, _playedAt, _sounds) = (hh.Start, now, hh, now, 0);
            if (hh.What.Text.Length > 0) say = Loc.Name(hh.What.Text);
        }
        if (_playing is not { } p) return say;
        double t = now - _playedAt;
        // Playing runs one second past the happening's length. Draw's fade is already zero by
        // then, so that last second shows nothing.
        if (t > p.What.Seconds + 1) { _playing = null; return say; }
        Sound(p, t);
        Draw(ui, p, t);
        return say;
    }

    void Sound(HappeningAt h, double t)
    {
        var audio = AudioDirector.Current;
        if (audio == null) return;
        // Sounds fire once each, as they come due: the knock's three beats, the
        // breath's rush and its fading rest, a ship's pips.
        void Once(int n, double at, Sfx sfx, float gain, float pitch)
        {
            // _sounds counts how many sounds have fired, so calls must go in rising order of n. If
            // a step jumps past several due times, each of them fires in that same step.
            if (_sounds > n || t < at) return;
            _sounds = n + 1;
            audio.Play(sfx, gain, pitch);
        }
        // Effects not named here make no sound, only pictures.
        switch (h.What.Effect)
        {
            case "knock":
                Once(0, 0.2, Sfx.RockImpact, 0.55f, 0.45f);
                Once(1, 1.6, Sfx.RockImpact, 0.55f, 0.45f);
                Once(2, 3.0, Sfx.RockImpact, 0.55f, 0.45f);
                break;
            case "breath":
                Once(0, 0.5, Sfx.IceSteam, 0.25f, 0.35f);
                Once(1, 3.5, Sfx.IceSteam, 0.2f, 0.3f);
                Once(2, 6.5, Sfx.IceSteam, 0.25f, 0.35f);
                break;
            case "pod": case "buoy":
                // Six pips at 1, 6, 11, 16, 21 and 26 seconds. Only those that fall within the
                // playing time are heard.
                for (int n = 0; n < 6; n++)
                    Once(n, 1 + n * 5.0, Sfx.PulsarTick, 0.2f, 0.7f);
                break;
            case "clock": case "nudge": case "inbox": case "word": case "cold":
                Once(0, 0, Sfx.UiClick, 0.35f, 0.6f);
                break;
            case "ghost":
                Once(0, 0, Sfx.TargetLock, 0.2f, 0.5f);
                break;
        }
    }

    // The little pictures, drawn over the screen while a happening plays.
    static void Draw(UiContext ui, HappeningAt h, double t)
    {
        var d = ui.Draw;
        float w = ui.Width, hg = ui.Height, u = ui.Scale;
        // The half-second floor keeps the phase divisions below away from zero or near-zero
        // lengths.
        double seconds = Math.Max(0.5, h.What.Seconds);
        // Fades in over the first 0.6 s and out over the last 0.6 s. With 10 s, t = 0.3 and t =
        // 9.7 both give 0.5.
        float fade = (float)Math.Clamp(Math.Min(t / 0.6, (seconds - t) / 0.6), 0, 1);
        // With reduced flashing, blinking effects hold a steady level instead.
        bool still = Access.ReduceFlashing;
        // The generator is seeded afresh each frame from the happening's seed, so every random
        // position stays put while it plays.
        var rng = new SplitMix(h.Seed);
        switch (h.What.Effect)
        {
            case "lights":
            {
                // Two lights near the right edge, drifting down.
                float y = hg * (0.25f + 0.5f * (float)rng.NextDouble());
                // Over the whole length the pair drifts 40 scaled units down.
                float phase = (float)(t / seconds);
                float x = w - 14 * u;
                byte a = (byte)(90 * fade);
                d.Circle(new System.Numerics.Vector2(x, y + 40 * phase * u), 2.2f * u,
                    Theme.Rgba(255, 236, 200, a));
                d.Circle(new System.Numerics.Vector2(x - 9 * u, y + 40 * phase * u + 3 * u), 1.8f * u,
                    Theme.Rgba(255, 236, 200, a));
                break;
            }
            case "pod":
            {
                // Fast pips in a straight line, seconds apart.
                float x = w * (0.1f + 0.8f * (float)(t / seconds));
                float y = hg * (0.15f + 0.2f * (float)rng.NextDouble());
                // A 0.35 s flash every 2.5 s, dim in between.
                double pip = still ? 0.6 : (t % 2.5 < 0.35 ? 1.0 : 0.15);
                d.Circle(new System.Numerics.Vector2(x, y), 2 * u,
                    Theme.Rgba(255, 70, 50, (byte)(160 * pip * fade)));
                break;
            }
            case "buoy":
            {
                // Blinks in a fixed rhythm, lit on every other beat.
                float x = w * (0.2f + 0.6f * (float)rng.NextDouble());
                float y = hg * (0.12f + 0.15f * (float)rng.NextDouble());
                double[] pattern = { 0.3, 0.3, 0.9, 0.3, 0.9, 0.9, 1.6 };
                // One cycle is 5.2 s.
                double total = pattern.Sum();
                double at = t % total;
                int beat = 0;
                // Walks the pattern to find the beat holding the current time. At 0.5 s: 0.5 - 0.3
                // = 0.2, then 0.2 - 0.3 < 0, so beat 1, which is unlit.
                for (int i = 0; i < pattern.Length && at > 0; i++)
                { at -= pattern[i]; beat = i; }
                double lit = still ? 0.5 : (beat % 2 == 0 ? 1.0 : 0.1);
                d.Circle(new System.Numerics.Vector2(x, y), 1.8f * u,
                    Theme.Rgba(120, 220, 255, (byte)(150 * lit * fade)));
                break;
            }
            case "ghost":
            {
                float x = w * (0.15f + 0.7f * (float)rng.NextDouble());
                float y = hg * 0.08f;
                var r = new UiRect(x, y, 26 * u, 8 * u);
                d.RoundBorder(r, 3 * u, 1.2f * u, Theme.Rgba(200, 210, 220, (byte)(110 * fade)));
                break;
            }
            case "flicker":
            {
                // Five lights around the screen, lit one at a time, all of one color.
                var c = new System.Numerics.Vector2(w / 2, hg / 2);
                // Each light holds for a sixth of a second, so the ring comes round every 5/6 s.
                int on = (int)(t * 6) % 5;
                for (int i = 0; i < 5; i++)
                {
                    double lit = still ? 0.35 : (i == on ? 1.0 : 0.1);
                    // The lights sit 72 degrees apart, 34 scaled units from the centre.
                    float a = MathF.PI * 2 * i / 5;
                    d.Circle(c + new System.Numerics.Vector2(MathF.Cos(a), MathF.Sin(a)) * 34 * u,
                        1.6f * u, Theme.Rgba(255, 200, 120, (byte)(140 * lit * fade)));
                }
                break;
            }
            case "dim":
            {
                // The whole screen darkens a little and comes back.
                float dim = still ? 50 * fade : 110f * (float)Math.Sin(
                    Math.Clamp(t / seconds, 0, 1) * Math.PI);
                d.Rect(new UiRect(0, 0, w, hg), Theme.Rgba(0, 0, 0, (byte)Math.Clamp(dim, 0, 255)));
                break;
            }
            case "flash":
            {
                // A bright point lit for a moment and fading.
                float x = w * (0.1f + 0.8f * (float)rng.NextDouble());
                float y = hg * (0.1f + 0.3f * (float)rng.NextDouble());
                // Falls linearly from 220 to 0 over the happening's length.
                float a = still ? 60 * fade : 220f * (1 - (float)Math.Clamp(t / seconds, 0, 1));
                d.Circle(new System.Numerics.Vector2(x, y), 5 * u,
                    Theme.Rgba(235, 240, 255, (byte)Math.Clamp(a, 0, 255)));
                break;
            }
            case "frost":
            {
                // The rim of the screen frosts over and clears again: a light from all
                // four corners, brightest at the edges, fading to nothing.
                byte a = (byte)(70 * fade);
                var col = Theme.Rgba(200, 225, 255, a);
                float depth = 120 * u;
                for (int corner = 0; corner < 4; corner++)
                {
                    // Corners 0 and 2 are on the left edge and push inward with +x. Corners 0 and
                    // 1 are on the top edge and push inward with +y.
                    float cx = corner % 2 == 0 ? 0 : w;
                    float cy = corner < 2 ? 0 : hg;
                    for (int p = 0; p < 14; p++)
                    {
                        float ang = (float)rng.NextDouble() * MathF.PI / 2;
                        float len = (float)rng.NextDouble() * depth;
                        float px = cx + (corner % 2 == 0 ? 1 : -1) * MathF.Cos(ang) * len;
                        float py = cy + (corner < 2 ? 1 : -1) * MathF.Sin(ang) * len;
                        // Radius is 4 units at the corner itself, shrinking to 1.5 units at the
                        // full depth.
                        d.Circle(new System.Numerics.Vector2(px, py),
                            (1.5f + 2.5f * (1 - len / depth)) * u, col);
                    }
                }
                break;
            }
        }
    }
}
