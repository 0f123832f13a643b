using So.Audio;

namespace So.Tests.Audio;

public class PlayerTests
{
    static float[] Generate(AudioMixer mixer, int frames)
    {
        var buffer = new float[frames * AudioMixer.Channels];
        // Unlike MixerTests, the sample count is not checked here.
        mixer.Generate(buffer);
        return buffer;
    }

    static float[] Tone(int frames, float level) => Enumerable.Repeat(level, frames * 2).ToArray();

    [Fact]
    public void SfxPlayerPlaysASynthesisedEffectThroughAnOfflineMixer()
    {
        using var mixer = AudioMixer.CreateOffline();
        var sfx = new SfxPlayer(mixer, 4) { Volume = 0.5f };
        var laser = Synth.Laser(0.12f);
        // Frames for 0.12 s, two samples each.
        Assert.Equal((int)(0.12f * AudioMixer.SampleRate) * 2, laser.Length);
        Assert.Contains(laser, s => Math.Abs(s) > 0.1f);

        Assert.True(sfx.Play(mixer.Load(laser), 0.8f, null, 1f, 1));
        var mixed = Generate(mixer, 1000);
        for (var i = 0; i < mixed.Length; i++)
            Assert.Equal(laser[i] * 0.8f * 0.5f, mixed[i], 5);

        // Placed to the right of the listener: the right side carries it, the left less.
        var placed = Spatial.Place(60, 0, 140, 330);
        Assert.True(placed.Right > placed.Left);
        Assert.True(sfx.Play(mixer.Load(Tone(100, 0.5f)), 1f, placed, 1f, 0));
        var panned = Generate(mixer, 1000);
        // The laser is still sounding: 1000 frames in, it is at sample 2000, at 0.8 x 0.5 = 0.4.
        // The tone is 0.5 x volume 0.5 x the side's gain.
        Assert.Equal(0.5f * 0.5f * placed.Left + laser[2000] * 0.4f, panned[0], 4);
        Assert.Equal(0.5f * 0.5f * placed.Right + laser[2001] * 0.4f, panned[1], 4);
        // Out of earshot it takes no voice.
        Assert.Equal((0f, 0f), Spatial.Place(400, 0, 140, 330));
        // Playing with zero gains is refused outright.
        Assert.False(sfx.Play(mixer.Load(Tone(100, 0.5f)), 1f, Spatial.Place(400, 0, 140, 330), 1f, 0));
    }

    [Fact]
    public void ABusySfxPoolStealsOnlyFromEqualOrLowerPriority()
    {
        using var mixer = AudioMixer.CreateOffline();
        var sfx = new SfxPlayer(mixer, 1);
        // The pool has one voice. A priority 0 play cannot displace the priority 1 sound; another
        // priority 1 play can.
        Assert.True(sfx.Play(mixer.Load(Tone(4800, 0.1f)), 1f, null, 1f, 1));
        Assert.False(sfx.Play(mixer.Load(Tone(4800, 0.2f)), 1f, null, 1f, 0));
        Assert.Equal(0.1f, Generate(mixer, 1)[0], 5);
        Assert.True(sfx.Play(mixer.Load(Tone(4800, 0.3f)), 1f, null, 1f, 1));
        Assert.Equal(0.3f, Generate(mixer, 1)[0], 5);
    }

    [Fact]
    public void MusicFollowsTheMoodAndReportsSongsHeardAndEnded()
    {
        using var mixer = AudioMixer.CreateOffline();
        var calm = mixer.Load(Tone(480, 0.1f));
        var fight = mixer.Load(Tone(480, 0.3f));
        var loads = 0;
        // The counter shows each loader runs once. The loader answering null is skipped, not
        // retried.
        var music = new MusicPlayer(mixer, [("calm", () => { loads++; return calm; }), ("broken", () => null)], null, null)
        {
            CombatPicker = () => new MusicPlayer.CombatSong("war_drums", () => fight),
        };
        music.Update(0.1, false, false, false, false);
        Assert.Equal(MusicMood.Ambient, music.Director.Mood);
        Assert.Equal("calm", music.Playlist.Tracks[music.Playlist.ShownTrack]);
        Generate(mixer, 480 + 72000); // the song and its fade-in run out
        music.Update(0.1, false, false, false, false);
        Assert.Equal("calm", music.TakeEnded());
        Assert.Null(music.TakeEnded());
        Assert.Equal(1, loads); // loaded once; the broken track sat out

        music.Update(0.1, true, false, false, false);
        Assert.Equal(MusicMood.Fight, music.Director.Mood);
        Assert.Equal("war_drums", music.CombatSongPlaying);
        Assert.Equal("war_drums", music.TakeCombatHeard());
        Generate(mixer, 2000);
        // One second short of the hold keeps the fight mood.
        music.Update(MusicDirector.FightHoldSeconds - 1, false, false, false, false);
        Assert.Equal(MusicMood.Fight, music.Director.Mood); // a fight song loops on
        Assert.Equal("war_drums", music.CombatSongPlaying);

        // This takes the calm past the hold, so the mood goes back to ambient and the combat song
        // stops.
        music.Update(2, false, false, false, false);
        Assert.Equal(MusicMood.Ambient, music.Director.Mood);
        Assert.Null(music.CombatSongPlaying);

        // A one-off goes ahead of the rotation; a fight cuts it off unless it holds.
        music.PlayOnce("arrival", () => calm, holdsInFight: false);
        Assert.Equal("arrival", music.Once.Song);
        // These flags drop a one-off made with holdsInFight: false.
        music.Update(0.1, false, true, false, false);
        Assert.Null(music.Once.Song);
    }
}
