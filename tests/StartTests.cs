// Jobs 1, 2, 17 and 18: the plug-in starts from its mod folder, plays stage music and sets the volume.
using System.IO;
using System.Linq;
using NAudio.Wave;
using Xunit;
using static Game;

public class StartTests
{
	[Fact]
	public void StartReadsSettingsRegistersOptionsAndTakesOnlyPlayableFiles()
	{
		// MUSIC is a placeholder replaced below with the absolute path of the music folder. z.wav
		// sits in the mod folder itself, outside that path.
		var dir = ModFolder(Settings("<music-path>MUSIC</music-path>", "name=\"a.wav\" scenes=\"*\""), ("z.wav", 300));
		var music = Directory.CreateDirectory(Path.Combine(dir, "music")).FullName;
		File.WriteAllText(Path.Combine(dir, "settings.xml"), File.ReadAllText(Path.Combine(dir, "settings.xml")).Replace("MUSIC", music));
		// The music folder gets the listed file, its _loop companion, an upper-case extension and
		// an empty file.
		Tone(Path.Combine(music, "a.wav"), 440, 4);
		Tone(Path.Combine(music, "a_loop.wav"), 550, 4);
		Tone(Path.Combine(music, "b.WAV"), 660, 4);
		File.WriteAllBytes(Path.Combine(music, "empty.wav"), new byte[0]);
		// The options command prints each registered option with its current value.
		var output = Play(dir, "options; scene golemplains; wait 1; scene blackbeach; wait 1");
		Assert.Contains("StepSliderOption [General] Volume = 40%", output);
		Assert.Contains("StringInputFieldOption [False Son] AurelioniteTrack = \"\"", output);
		Assert.Contains("StringInputFieldOption [Gilded Coast] AurelioniteTrack = \"\"", output);
		Assert.Contains("icon 256x256", output);
		// The loop part plays only after its main file.
		Assert.Equal(new[] { "a.wav" }, Played(output));
		// Played's pattern stops at the first space, so this line counts only as a.wav.
		Assert.Contains("Now Playing: a.wav (+ a_loop.wav) [seamless loop]", output);
	}

	[Fact]
	public void WithoutAudioFilesItLogsTheErrorAndStaysSilent()
	{
		// Null settings and no tones leave only the build output in the folder.
		var output = Play(ModFolder(null), "scene golemplains; wait 1");
		Assert.Contains("No audio files found", output);
		Assert.Empty(Played(output));
	}

	[Fact]
	public void BrokenSettingsWarnAndPlayTheFolderAtRandom()
	{
		// Truncated XML makes parsing fail.
		var dir = ModFolder("<settings><music>", ("a.wav", 440), ("c.mp3", 880));
		var output = Play(dir, "scene golemplains; wait 2; scene blackbeach; wait 2; scene foggyswamp; wait 2");
		Assert.Contains("Failed to parse settings.xml", output);
		// A new stage draws a file other than the one playing.
		var played = Played(output);
		// With two files and each new stage drawing the one not playing, three stages must
		// alternate, as in a, c, a or c, a, c, so both names appear.
		Assert.Equal(3, played.Length);
		Assert.Contains("c.mp3", played);
		Assert.Contains("a.wav", played);
	}

	[Fact]
	public void EachStagePlaysItsMatchingTrackAtItsVolume()
	{
		var speaker = Path.GetTempFileName();
		// The 8 s tones outlast each 3 s wait, so a stage change, not a track ending, causes every
		// switch.
		var dir = ModFolder(Settings("", "name=\"c.mp3\" scenes=\"=moon\"", "name=\"a.wav\" scenes=\"golemplains\"", "name=\"b.wav\" scenes=\"*\" volume=\"0.5\""),
			("a.wav:8", 440), ("b.wav:8", 660), ("c.mp3", 880));
		var output = Play(dir, "scene golemplains; wait 3; scene blackbeach; wait 3; scene moon2; wait 1; scene moon; wait 3", speaker);
		// moon2 only contains "moon": the "=moon" track is left out there.
		Assert.Equal(new[] { "a.wav", "b.wav", "c.mp3" }, Played(output));
		var heard = Heard(speaker, 440, 660, 880);
		// Zero readings from the fades are dropped before comparing pitches.
		Assert.Equal(new double[] { 440, 660, 880 }, Sequence(heard).Where(hz => hz != 0));
		// Every tone is generated at amplitude 0.25; b.wav's volume of 0.5 should give about
		// 0.125, a ratio near 0.5.
		Assert.InRange(heard.Where(h => h.hz == 660).Max(h => h.level) / heard.Where(h => h.hz == 440).Max(h => h.level), 0.45, 0.55);
	}

	[Fact]
	public void RandomizationOffPlaysTheTracksInTurnAsEachEnds()
	{
		// 1 s tones end during the 3 s wait, so the tracks play in turn. Take(3) ignores any
		// further turns.
		var dir = ModFolder(Settings("", "name=\"a.wav\" scenes=\"*\"", "name=\"b.wav\" scenes=\"*\""), ("a.wav:1", 440), ("b.wav:1", 660));
		Assert.Equal(new[] { "a.wav", "b.wav", "a.wav" }, Played(Play(dir, "scene golemplains; wait 3")).Take(3));
	}

	[Fact]
	public void AFileThatWontOpenIsLoggedAndGivesWayToAnother()
	{
		var dir = ModFolder(Settings("", "name=\"a.wav\" scenes=\"*\"", "name=\"b.wav\" scenes=\"*\""), ("b.wav", 660));
		// No tone was made for a.wav; text content makes it fail to open.
		File.WriteAllText(Path.Combine(dir, "a.wav"), "not a wave file");
		var output = Play(dir, "scene golemplains; wait 1");
		Assert.Contains("Could not play", output);
		Assert.Equal(new[] { "b.wav" }, Played(output));
	}

	[Fact]
	public void AFileThatFailsWhilePlayingGivesWayToAnother()
	{
		var dir = ModFolder(Settings("", "name=\"three.wav\" scenes=\"*\"", "name=\"a.wav\" scenes=\"*\""), ("a.wav", 440));
		// Three channels open, but can't be read in the stereo frames that the track asks for.
		using (var writer = new WaveFileWriter(Path.Combine(dir, "three.wav"), new WaveFormat(44100, 16, 3))) writer.WriteSamples(new float[3 * 44100], 0, 3 * 44100);
		var output = Play(dir, "scene golemplains; wait 1");
		Assert.Contains("Playback stopped with error", output);
		Assert.Equal(new[] { "three.wav", "a.wav" }, Played(output));
	}

	[Fact]
	public void TheVolumeOptionChangesTheLevelLive()
	{
		var speaker = Path.GetTempFileName();
		var dir = ModFolder(Settings("", "name=\"a.wav\" scenes=\"*\" loop=\"true\""), ("a.wav", 440));
		var output = Play(dir, "scene golemplains; wait 2; option General Volume 20.4; options; wait 2", speaker);
		Assert.Contains("Volume = 20%", output);
		var heard = Heard(speaker, 440).Where(h => h.hz == 440).ToArray();
		Assert.InRange(heard.Last().level / heard.First().level, 0.45, 0.55);
	}

	[Fact]
	public void TheGameMusicIsMutedWhileThePlugInRuns()
	{
		// While the example runs, the game's music volume reads 0; the output is expected to end
		// with it back at 100.
		var output = Play(ModFolder(null, ("a.wav", 440)), "wait 0.5; console volume_music");
		Assert.Contains("volume_music = 0", output);
		Assert.EndsWith("volume_music = 100", output.Trim());
	}
}
