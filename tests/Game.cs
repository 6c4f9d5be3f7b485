// Runs the example on a temporary mod folder (the plug-in's build output, a settings.xml and generated tones) as
// the player would, and reads what it prints and what the sound device played.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
	// The example's and the plug-in's build output sit beside this project's.
	static string Beside(string project) => AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine(project, "bin"));

	// A mod folder with these tones (NAME.wav or NAME.mp3 = frequency, 4 s unless NAME:SECONDS) and settings.xml.
	public static string ModFolder(string settings, params (string name, double hz)[] tones)
	{
		var dir = Path.Combine(Path.GetTempPath(), "ost-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		foreach (var file in Directory.GetFiles(Beside("src"))) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
		if (settings != null) File.WriteAllText(Path.Combine(dir, "settings.xml"), settings);
		foreach (var (name, hz) in tones)
		{
			var parts = name.Split(':');
			if (parts[0].EndsWith(".mp3")) File.Copy(Path.Combine(AppContext.BaseDirectory, "c.mp3"), Path.Combine(dir, parts[0]));
			else Tone(Path.Combine(dir, parts[0]), hz, parts.Length > 1 ? double.Parse(parts[1]) : 4);
		}
		return dir;
	}

	public static string Settings(string options, params string[] tracks) =>
		"<settings>" + options + "<music>" + string.Concat(tracks.Select(t => "<track " + t + " />")) + "</music></settings>";

	public static void Tone(string path, double hz, double seconds)
	{
		using (var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, 2)))
			for (int i = 0; i < seconds * 44100; i++)
			{
				var v = (float)(0.25 * Math.Sin(2 * Math.PI * hz * i / 44100));
				writer.WriteSamples(new[] { v, v }, 0, 2);
			}
	}

	// Feeds the commands to the example and returns what it printed; with a speaker file, what was heard goes there.
	public static string Play(string modFolder, string commands, string speaker = null)
	{
		var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
		start.ArgumentList.Add(Path.Combine(Beside("example"), "Example.dll"));
		start.ArgumentList.Add(modFolder);
		if (speaker != null) start.Environment["SPEAKER_WAV"] = speaker;
		using (var process = Process.Start(start))
		{
			process.StandardInput.Write(commands.Replace("; ", "\n") + "\n");
			process.StandardInput.Close();
			var output = process.StandardOutput.ReadToEndAsync();
			Assert.True(process.WaitForExit(120000), "the example did not end");
			return output.Result;
		}
	}

	// The files the plug-in started, in order.
	public static string[] Played(string output) => Regex.Matches(output, @"Now Playing: (\S+)").Select(m => m.Groups[1].Value).ToArray();

	// The loudest of the given frequencies in each quarter second of a speaker file (0 for silence), with its level.
	public static List<(double hz, double level)> Heard(string speaker, params double[] tones)
	{
		var heard = new List<(double, double)>();
		using (var reader = new WaveFileReader(speaker))
		{
			var samples = reader.ToSampleProvider();
			var block = new float[44100 / 4 * 2];
			while (samples.Read(block, 0, block.Length) == block.Length)
			{
				var left = block.Where((_, i) => i % 2 == 0).ToArray();
				var level = Math.Sqrt(left.Average(x => x * x));
				var best = tones.OrderByDescending(hz => Goertzel(left, hz)).First();
				heard.Add((level < 1e-3 ? 0 : best, level));
			}
		}
		return heard;
	}

	static double Goertzel(float[] x, double hz)
	{
		double k = 2 * Math.Cos(2 * Math.PI * hz / 44100), s1 = 0, s2 = 0;
		foreach (var v in x) { var s0 = v + k * s1 - s2; s2 = s1; s1 = s0; }
		return s1 * s1 + s2 * s2 - k * s1 * s2;
	}

	// The tones in the order they were heard, each once per stretch.
	public static double[] Sequence(List<(double hz, double level)> heard) =>
		heard.Select(h => h.hz).Where((hz, i) => i == 0 || hz != heard[i - 1].hz).ToArray();
}
