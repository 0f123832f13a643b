using So.Audio;

namespace So.Tests.Audio;

public class MixerTests
{
    /// <summary>Interleaved stereo: left = <paramref name="left"/>, right = <paramref name="right"/>.</summary>
    static float[] Constant(int frames, float left, float right)
    {
        // Even indexes hold the left channel, odd ones the right.
        var pcm = new float[frames * AudioMixer.Channels];
        for (var i = 0; i < frames; i++)
        {
            pcm[2 * i] = left;
            pcm[2 * i + 1] = right;
        }
        return pcm;
    }

    static float[] Generate(AudioMixer mixer, int frames)
    {
        var buffer = new float[frames * AudioMixer.Channels];
        // Generate must fill the whole buffer and report its sample count.
        Assert.Equal(buffer.Length, mixer.Generate(buffer));
        return buffer;
    }

    [Fact]
    public void OfflineMixerPlaysASoundScaledByTrackAndMasterGain()
    {
        using var mixer = AudioMixer.CreateOffline();
        var pcm = new float[64 * 2];
        // A pattern from -0.3 to 0.3, far from clipping after the gains.
        for (var i = 0; i < pcm.Length; i++) pcm[i] = (i % 7 - 3) / 10f;
        var track = mixer.CreateTrack();
        track.Gain = 0.5f;
        mixer.MasterGain = 0.8f;
        track.Play(mixer.Load(pcm));
        Assert.True(track.Playing);

        var out1 = Generate(mixer, 64);
        for (var i = 0; i < pcm.Length; i++)
            Assert.Equal(pcm[i] * 0.5f * 0.8f, out1[i], 5);
        // The sound has run out: the track reports it and the mix is silent.
        Assert.Equal(0, track.RemainingSeconds);
        Assert.All(Generate(mixer, 16), s => Assert.Equal(0f, s));
        Assert.False(track.Playing);
    }

    [Fact]
    public void TwoTracksMixAndALoopingOneKeepsPlaying()
    {
        using var mixer = AudioMixer.CreateOffline();
        var a = mixer.CreateTrack();
        var b = mixer.CreateTrack();
        // loops: -1 keeps the sound repeating without end.
        a.Play(mixer.Load(Constant(32, 0.25f, 0.25f)), loops: -1);
        b.Play(mixer.Load(Constant(48, 0.125f, -0.5f)));

        var mixed = Generate(mixer, 48);
        // Left 0.25 + 0.125; right 0.25 - 0.5 is -0.25.
        Assert.Equal(0.375f, mixed[0], 5);
        Assert.Equal(-0.25f, mixed[1], 5);
        // Frame 40 is past a's 32 frames, so a has wrapped around.
        Assert.Equal(0.375f, mixed[2 * 40], 5); // past a's end: looped
        Assert.True(a.Playing);
        Assert.False(b.Playing);
        // b has ended; only a's 0.25 remains.
        Assert.Equal(0.25f, Generate(mixer, 8)[0], 5);
    }

    [Fact]
    public void AStoppedTrackIsSilentAndNotPlaying()
    {
        using var mixer = AudioMixer.CreateOffline();
        var track = mixer.CreateTrack();
        // SampleRate frames is one second of sound.
        track.Play(mixer.Load(Constant(AudioMixer.SampleRate, 0.5f, 0.5f)));
        Assert.Equal(1.0, track.RemainingSeconds!.Value, 3);
        Generate(mixer, 16);

        track.Stop();
        Assert.False(track.Playing);
        Assert.All(Generate(mixer, 16), s => Assert.Equal(0f, s));

        // A fade-out stop keeps sounding for its fade, quieter, then ends.
        track.Play(mixer.Load(Constant(AudioMixer.SampleRate, 0.5f, 0.5f)));
        track.Stop(fadeOutMs: 1);
        // A 1 ms fade lasts SampleRate / 1000 frames; the 4 frames past it must be silent.
        var fade = Generate(mixer, AudioMixer.SampleRate / 1000 + 4);
        Assert.InRange(fade[0], 0.49f, 0.5f);
        // Frame 40 is still inside the fade, quieter than its start.
        Assert.True(fade[2 * 40] < fade[0]);
        Assert.Equal(0f, fade[^1]);
        Assert.False(track.Playing);
    }

    [Fact]
    public void StereoGainsPanAndPitchChangesTheRate()
    {
        using var mixer = AudioMixer.CreateOffline();
        var track = mixer.CreateTrack();
        track.SetStereo(0.2f, 1f);
        track.Play(mixer.Load(Constant(64, 0.5f, 0.5f)));
        var panned = Generate(mixer, 8);
        // Left 0.5 x 0.2, right 0.5 x 1.
        Assert.Equal(0.1f, panned[0], 5);
        Assert.Equal(0.5f, panned[1], 5);

        // Twice the rate uses the sound up in half the frames.
        var fast = mixer.CreateTrack();
        fast.Pitch = 2f;
        fast.Play(mixer.Load(Constant(64, 0.5f, 0.5f)));
        // At pitch 2 the 64 frames last 32 output frames: still playing after 16, done after 32.
        Generate(mixer, 16);
        Assert.True(fast.Playing);
        Generate(mixer, 16);
        Assert.False(fast.Playing);
    }

    [Fact]
    public void LoadFileDecodesAWavAndAnswersNullForWhatItCannotRead()
    {
        var dir = Directory.CreateTempSubdirectory("so-audio-");
        try
        {
            // 16-bit mono at 24 kHz: converted to the mixer's stereo 48 kHz float on load.
            var wav = Path.Combine(dir.FullName, "beep.wav");
            // 2400 samples at 24 kHz are 0.1 s; 16384 is half of full scale, 0.5.
            short[] samples = new short[2400];
            for (var i = 0; i < samples.Length; i++) samples[i] = 16384;
            using (var w = new BinaryWriter(File.Create(wav)))
            {
                // The RIFF size is the 36 bytes of header after it plus the data.
                w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8);
                w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
                // 24000 Hz, 48000 bytes a second, 2 bytes a frame, 16 bits a sample.
                w.Write(24000); w.Write(48000); w.Write((short)2); w.Write((short)16);
                w.Write("data"u8); w.Write(samples.Length * 2);
                foreach (var s in samples) w.Write(s);
            }
            var broken = Path.Combine(dir.FullName, "broken.wav");
            File.WriteAllText(broken, "not audio");

            using var mixer = AudioMixer.CreateOffline();
            Assert.Null(mixer.LoadFile(Path.Combine(dir.FullName, "missing.wav")));
            Assert.Null(mixer.LoadFile(broken));
            var sound = mixer.LoadFile(wav, predecode: true);
            Assert.NotNull(sound);
            var track = mixer.CreateTrack();
            track.Play(sound);
            Assert.Equal(0.1, track.RemainingSeconds!.Value, 2);
            var mixed = Generate(mixer, 400);
            // Mid-sound, both stereo channels carry the mono sample.
            Assert.Equal(0.5f, mixed[2 * 200], 2);
            Assert.Equal(0.5f, mixed[2 * 200 + 1], 2);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void OneShotsMixOffline()
    {
        using var mixer = AudioMixer.CreateOffline();
        var sound = mixer.Load(Constant(8, 0.25f, 0.25f));
        mixer.PlayOneShot(sound);
        mixer.PlayOneShot(sound);
        var mixed = Generate(mixer, 16);
        // Two one-shots of 0.25 add up; at frame 8 both have ended.
        Assert.Equal(0.5f, mixed[0], 5);
        Assert.Equal(0f, mixed[2 * 8]);
    }
}
