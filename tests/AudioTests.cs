// Jobs 19 to 21: the plug-in's audio classes on generated files whose samples tell their position.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NAudio.Wave;
using Xunit;
using HybridTrack = OriginalSoundTrack.OriginalSoundTrack.HybridTrack;
using ChainTrack = OriginalSoundTrack.OriginalSoundTrack.ChainTrack;
using GaplessTrack = OriginalSoundTrack.OriginalSoundTrack.GaplessTrack;
using StreamFallback = OriginalSoundTrack.OriginalSoundTrack.StreamFallback;

/// <summary>
/// Each test writes ramp files, reads them through a track in 10 ms blocks, and checks samples
/// against the ramp value that the expected file frame should have.
/// </summary>
public class AudioTests
{
	const int Rate = 44100;

	// A stereo file whose sample at frame i is from + (to - from) * i / frames: the value tells the frame.
	static string Ramp(double seconds, float from = 0.1f, float to = 0.9f)
	{
		var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
		// The frame count is truncated: Ramp(2.2) writes 97020 frames, and At divides by the same
		// count.
		int frames = (int)(seconds * Rate);
		using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2)))
			for (int i = 0; i < frames; i++)
			{
				// The value rises from `from` toward, but never reaches, `to`; for a 3 s ramp,
				// frame 44100 holds 0.1 + 0.8 * 44100 / 132300 ≈ 0.3667.
				var v = from + (to - from) * i / frames;
				writer.WriteSamples(new[] { v, v }, 0, 2);
			}
		return path;
	}

	/// <summary>
	/// The same formula as Ramp, so a fractional frame gives the value between two written samples.
	/// </summary>
	static double At(double frame, double seconds, float from = 0.1f, float to = 0.9f) => from + (to - from) * frame / (int)(seconds * Rate);

	// The left channel of what the provider gives, read in device-sized blocks.
	static float[] Take(ISampleProvider provider, int frames)
	{
		var all = new float[frames * 2];
		int read = 0, n;
		while (read < all.Length && (n = provider.Read(all, read, Math.Min(882, all.Length - read))) > 0) read += n;
		// Trimming to what was read lets a test use the length as the number of frames the track
		// played.
		Array.Resize(ref all, read);
		return all.Where((_, i) => i % 2 == 0).ToArray();
	}

	// Waits until the loop has been decoded in the background.
	static T Prepared<T>(T track)
	{
		// If T has no instance field named ready, GetValue is called on null and throws.
		var ready = typeof(T).GetField("ready", BindingFlags.NonPublic | BindingFlags.Instance);
		// Polls every 10 ms for about 10 s at most, then returns the track ready or not.
		for (int i = 0; i < 1000 && !(bool)ready.GetValue(track); i++) Thread.Sleep(10);
		return track;
	}

	/// <summary>
	/// On a 3 s ramp one frame is about 6.05e-6, so the default tolerance allows an offset of about
	/// three frames.
	/// </summary>
	static void Near(double expected, double actual, double tolerance = 2e-5) => Assert.InRange(actual, expected - tolerance, expected + tolerance);

	[Fact]
	public void APlayOnceTrackPlaysFromItsStartToTheEndAndFinishes()
	{
		var file = Ramp(3);
		// Starting at 1 s leaves 2 s, so asking for 3 s gives 88200 frames whose first is file
		// frame 44100.
		var track = new HybridTrack(file, null, false, -1, -1, startAt: 1);
		var heard = Take(track, 3 * Rate);
		Assert.False(track.Loops);
		Assert.Equal(2 * Rate, heard.Length);
		Near(At(Rate, 3), heard[0]);
		Assert.True(track.Finished);
		// A start within half a second of the end is ignored.
		Near(At(0, 3), Take(new HybridTrack(file, null, false, -1, -1, startAt: 2.6), 1)[0]);
	}

	[Fact]
	public void AWholeFileLoopComesRoundThroughADeclickedSeam()
	{
		// A seam of 220 frames is 5 ms at 44100 Hz.
		int n = 3 * Rate, seam = 220;
		var track = Prepared(new HybridTrack(Ramp(3), null, true, -1, -1));
		var heard = Take(track, 2 * n + seam);
		Assert.True(track.Loops);
		Near(At(n - seam - 1, 3), heard[n - seam - 1]);
		// The file's last 220 frames blend into its first 220; the loop goes on after them.
		for (int k = 0; k < seam; k += 50)
		{
			// The blend weight at seam frame k: k = 0 gives about 0.0023, k = 200 about 0.911.
			var w = (k + .5) / seam;
			Near(At(n - seam + k, 3) * (1 - w) + At(k, 3) * w, heard[n - seam + k]);
		}
		// After the seam the file goes on from frame 220, so each later pass lasts n - seam
		// frames, which the next line checks.
		Near(At(seam, 3), heard[n]);
		Near(At(seam, 3), heard[2 * n - seam]);
	}

	[Fact]
	public void ALoopBetweenLoopStartAndLoopEndReturnsToItsStart()
	{
		int s = Rate, e = 2 * Rate, seam = 220;
		// Loop points 1 s and 2 s; reading e + (e - s) frames covers the first pass and a second.
		var heard = Take(Prepared(new HybridTrack(Ramp(3), null, false, 1, 2)), e + (e - s));
		Near(At(e - seam - 1, 3), heard[e - seam - 1]);
		Near(At(s + seam, 3), heard[e]);
		Near(At(s + seam, 3), heard[e + (e - s - seam)]);
		// A loop end past the file is cut to its end; a start past the end loops the whole file.
		Near(At(seam, 3), Take(Prepared(new HybridTrack(Ramp(3), null, false, 2.5, 1)), 3 * Rate + 1)[3 * Rate]);
		Near(At(2 * Rate + seam, 3), Take(Prepared(new HybridTrack(Ramp(3), null, false, 2, 9)), 3 * Rate + 1)[3 * Rate]);
	}

	[Fact]
	public void LoopFadeCrossfadesTheAudioAfterTheLoopEndIntoItsStart()
	{
		// f is the 0.5 s fade in frames, 22050.
		int s = Rate, e = 2 * Rate, f = Rate / 2;
		var heard = Take(Prepared(new HybridTrack(Ramp(3), null, false, 1, 2, loopFade: 0.5)), e + (e - s) + 10);
		Near(At(e - 1, 3), heard[e - 1]);
		// Two ramps are in phase: the gains are lifted in the middle so the level stays even.
		Near((At(e + f / 2, 3) * Math.Cos(Math.PI / 4 * (f / 2 + .5) / (f / 2.0)) + At(s + f / 2, 3) * Math.Sin(Math.PI / 4 * (f / 2 + .5) / (f / 2.0))) / Math.Sqrt(2), heard[e + f / 2], 1e-3);
		// After the fade the loop start is f frames further on, so the fade used f frames of the
		// loop's opening.
		Near(At(s + f, 3), heard[e + f]);
		// The next pass is e - s frames long; no seam frames are dropped here.
		Near(At(e + 5, 3), heard[e + (e - s) + 5], 1e-3);
		// Without half a second after the loop end, the loop is plain.
		var plain = Take(Prepared(new HybridTrack(Ramp(2.2), null, false, 1, 2, loopFade: 0.5)), e + 1);
		// A 2.2 s file leaves only 0.2 s after the loop end, so at the loop end playback is back
		// at exactly frame s.
		Near(At(s, 2.2), plain[e]);
	}

	[Fact]
	public void LoopFadeInPlaysTheEndingOverTheLoopsOpening()
	{
		// tail is the 1 s of file after the 2.5 s loop end, heard on top of the loop's opening.
		int s = Rate, e = 5 * Rate / 2, f = Rate / 2, tail = Rate;
		var heard = Take(Prepared(new HybridTrack(Ramp(3.5), null, false, 1, 2.5, loopFadeIn: 0.5, loopTail: -1)), e + tail + 10);
		// At frame 10 the loop's gain is sin(π/2 · 10.5 / 22050) ≈ 0.00075, so the ending
		// dominates.
		Near(At(e + 10, 3.5) + At(s + 10, 3.5) * Math.Sin(Math.PI / 2 * (10.5 / f)), heard[e + 10]);
		// Once faded in, the loop sounds with the whole ending on top until the ending dips out.
		Near(At(e + f + 10, 3.5) + At(s + f + 10, 3.5), heard[e + f + 10]);
		Near(At(s + tail + 5, 3.5), heard[e + tail + 5]);
	}

	[Fact]
	public void LoopFadeOutFadesTheLoopsEndThenItsStartComesBack()
	{
		int s = Rate, e = 5 * Rate / 2, f = Rate / 2, seam = 220;
		var heard = Take(Prepared(new HybridTrack(Ramp(3), null, false, 1, 2.5, loopFadeOut: 0.5)), 2 * e);
		Near(At(e - f - 1, 3), heard[e - f - 1]);
		// A raised cosine: halfway through the fade the gain is just under 0.5.
		Near(At(e - f / 2, 3) * (.5 + .5 * Math.Cos(Math.PI * (f / 2 + .5) / f)), heard[e - f / 2]);
		// Just before the seam the faded loop is within 1e-3 of silence.
		Assert.InRange(heard[e - seam - 1], 0, 1e-3);
		Near(At(s + seam, 3), heard[e]);
		// The second pass fades out too.
		Near(heard[e - f / 2], heard[e + (e - s - seam) - f / 2]);
		// A fade-out longer than the loop is left out.
		Near(At(e - seam - 1, 3), Take(Prepared(new HybridTrack(Ramp(3), null, false, 1, 2.5, loopFadeOut: 2)), e)[e - seam - 1]);
	}

	[Fact]
	public void ALoopPartFilePlaysAfterTheMainFileAndLoops()
	{
		int n = Rate, m = 2 * Rate, seam = 220;
		// A 1 s main file and a 2 s falling ramp as its loop part.
		var heard = Take(Prepared(new HybridTrack(Ramp(1), Ramp(2, -0.1f, -0.9f), false, -1, -1)), n + 2 * m);
		Near(At(n - 1, 1), heard[n - 1]);
		Near(At(0, 2, -0.1f, -0.9f), heard[n]);
		// The loop part's second pass starts at its frame 220, after the seam.
		Near(At(seam, 2, -0.1f, -0.9f), heard[n + m]);
	}

	[Fact]
	public void AChainHandsOverToTheSecondFileAtChainAtThenItLoops()
	{
		// Hand over at 1 s into 0.5 s of the second file with a 0.25 s fade; nb is the second
		// file's length.
		int at = Rate, b0 = Rate / 2, f = Rate / 4, nb = 2 * Rate;
		var heard = Take(Prepared(new ChainTrack(Ramp(2), Ramp(2, -0.1f, -0.9f), 1, 0.5, 0.25, -1, -1, 0)), at + f + nb + nb);
		Near(At(at - 1, 2), heard[at - 1]);
		// u ≈ 0.5 at the fade's middle; the divisor is sqrt(1) = 1, so the gains are a plain
		// cosine and sine.
		var u = (f / 2 + .5) / f;
		Near((At(at + f / 2, 2) * Math.Cos(Math.PI / 2 * u) + At(b0 + f / 2, 2, -0.1f, -0.9f) * Math.Sin(Math.PI / 2 * u)) / Math.Sqrt(1 + 0 * Math.Sin(Math.PI * u)), heard[at + f / 2]);
		Near(At(b0 + f, 2, -0.1f, -0.9f), heard[at + f]);
		// B plays to its end, then loops whole.
		Near(At(0, 2, -0.1f, -0.9f), heard[at + f + (nb - b0 - f)]);
		Near(At(0, 2, -0.1f, -0.9f), heard[at + f + (nb - b0 - f) + nb]);
	}

	[Fact]
	public void AChainedSecondFileLoopsBetweenItsLoopPointsWithItsLoopFade()
	{
		// The second file loops from 0.5 s to 1.5 s with a 0.25 s loop fade.
		int at = Rate, ls = Rate / 2, le = 3 * Rate / 2, lf = Rate / 4;
		var heard = Take(Prepared(new ChainTrack(Ramp(2), Ramp(2, -0.1f, -0.9f), 1, 0, 0, 0.5, 1.5, 0.25)), at + 2 * le - ls + lf + 1);
		// With no chain fade and no start offset, the second file's frame 0 comes exactly at the
		// hand-over.
		Near(At(0, 2, -0.1f, -0.9f), heard[at]);
		Near(At(le - 1, 2, -0.1f, -0.9f), heard[at + le - 1]);
		Near(At(ls + lf, 2, -0.1f, -0.9f), heard[at + le + lf]);
		// The two offsets sum to le - ls, so each pass after the first lasts the loop's own
		// length.
		Near(At(ls + lf, 2, -0.1f, -0.9f), heard[at + le + lf + (le - ls - lf) + lf]);
	}

	[Fact]
	public void GaplessTrackPlaysItsIntroThenItsLoopBodyOrTheWholeFileOnce()
	{
		var file = Ramp(3);
		// Load returns a track at once; there is no ready flag to wait for.
		var looped = GaplessTrack.Load(file, null, false, 1, 2);
		var heard = Take(looped, 3 * Rate + 10);
		Assert.True(looped.Loops);
		Near(At(2 * Rate - 1, 3), heard[2 * Rate - 1]);
		// Back at frame 44100 with no 220-frame seam offset, unlike HybridTrack.
		Near(At(Rate, 3), heard[2 * Rate]);
		Near(At(Rate, 3), heard[3 * Rate]);
		var once = GaplessTrack.Load(file, null, false, -1, -1);
		Assert.Equal(3 * Rate, Take(once, 4 * Rate).Length);
		Assert.True(once.Finished);
		var parts = Take(GaplessTrack.Load(file, Ramp(1, -0.1f, -0.9f), false, -1, -1), 5 * Rate);
		Near(At(0, 1, -0.1f, -0.9f), parts[3 * Rate]);
		Near(At(0, 1, -0.1f, -0.9f), parts[4 * Rate]);
	}

	[Fact]
	public void StreamFallbackPlaysTheWholeFileLoopingOrOnce()
	{
		var file = Ramp(1);
		var looped = Take(new StreamFallback(file, true), 2 * Rate + 6);
		Near(At(Rate - 1, 1), looped[Rate - 1]);
		// The loop wraps with no seam: at 2 s + 5 frames playback is at frame 5.
		Near(At(5, 1), looped[2 * Rate + 5]);
		Assert.Equal(Rate, Take(new StreamFallback(file, false), 2 * Rate).Length);
	}

	[Fact]
	public void SettingsFindLoopPartsByNameOrLoopFileAndChainIntoTheNextFilesLoop()
	{
		// x has a part found by name, y one named by loopfile, and a chains into b; b's scene is
		// never loaded by the commands, so b is heard only through the chain.
		var dir = Game.ModFolder(Game.Settings("", "name=\"x.wav\" scenes=\"=one\"", "name=\"y.wav\" scenes=\"=two\" loopfile=\"yl_loop.wav\"",
			"name=\"a.wav\" scenes=\"=three\" chain=\"b.wav\" chainat=\"1.5\" chainfade=\"0.2\"", "name=\"b.wav\" scenes=\"nowhere\" loopstart=\"1\" loopend=\"2\""),
			("x.wav", 300), ("x (loop).wav", 400), ("y.wav", 500), ("yl_loop.wav", 600), ("a.wav", 700), ("b.wav", 800));
		var output = Game.Play(dir, "scene one; wait 2; scene two; wait 2; scene three; wait 2");
		Assert.Contains("Now Playing: x.wav (+ x (loop).wav) [seamless loop]", output);
		Assert.Contains("Now Playing: y.wav (+ yl_loop.wav) [seamless loop]", output);
		Assert.Contains("Now Playing: a.wav (then b.wav at 1.5s)", output);
		// The chain line reports the start offset and fade that a.wav gives and the loop points
		// from b.wav's own entry.
		Assert.Contains("Chain ready: a.wav -> b.wav at 1.500s (into 0.000s, fade 0.200s), loop 1.000s -> 2.000s", output);
	}
}
