// Stand-in for the two classes of NAudio (assembly NAudio) that need Windows: WaveOutEvent, a sound device that
// pulls its samples in real time on its own thread, and AudioFileReader, which reads .wav files through
// NAudio.Core and .mp3 files through NLayer. When SPEAKER_WAV names a file, what the device makes heard is
// written there.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using NLayer;

namespace NAudio.Wave
{
	public class WaveOutEvent : IWavePlayer
	{
		readonly object gate = new object();
		IWaveProvider source;
		Thread thread;
		WaveFileWriter speaker;

		public PlaybackState PlaybackState { get; private set; }
		public float Volume { get; set; } = 1f;
		public WaveFormat OutputWaveFormat => source?.WaveFormat;

		public event EventHandler<StoppedEventArgs> PlaybackStopped;

		public void Init(IWaveProvider waveProvider)
		{
			lock (gate)
			{
				if (PlaybackState != PlaybackState.Stopped) throw new InvalidOperationException("Can't re-initialize during playback");
				source = waveProvider;
				var path = Environment.GetEnvironmentVariable("SPEAKER_WAV");
				if (speaker == null && !string.IsNullOrEmpty(path)) speaker = new WaveFileWriter(path, waveProvider.WaveFormat);
			}
			if (thread == null)
			{
				thread = new Thread(Pump) { IsBackground = true, Name = "WaveOutEvent" };
				thread.Start();
			}
		}

		public void Play()
		{
			lock (gate)
			{
				if (source == null) throw new InvalidOperationException("Must call Init first");
				PlaybackState = PlaybackState.Playing;
			}
		}

		public void Pause()
		{
			lock (gate) if (PlaybackState == PlaybackState.Playing) PlaybackState = PlaybackState.Paused;
		}

		public void Stop()
		{
			bool wasRunning;
			lock (gate)
			{
				wasRunning = PlaybackState != PlaybackState.Stopped;
				PlaybackState = PlaybackState.Stopped;
			}
			if (wasRunning) PlaybackStopped?.Invoke(this, new StoppedEventArgs());
		}

		public void Dispose()
		{
			Stop();
			lock (gate) { speaker?.Dispose(); speaker = null; }
		}

		// Every 10 ms, takes from the provider what real time has used up since the last pull; silence while paused
		// or stopped.
		void Pump()
		{
			var clock = Stopwatch.StartNew();
			double played = 0;
			var buffer = new byte[0];
			while (true)
			{
				Thread.Sleep(10);
				Exception error = null;
				bool ended = false;
				lock (gate)
				{
					var format = source.WaveFormat;
					int count = (int)((clock.Elapsed.TotalSeconds - played) * format.SampleRate) * format.BlockAlign, read = 0;
					if (count <= 0) continue;
					if (buffer.Length < count) buffer = new byte[count];
					if (PlaybackState == PlaybackState.Playing)
					{
						try { read = source.Read(buffer, 0, count); }
						catch (Exception e) { error = e; }
						if (read == 0 || error != null) { PlaybackState = PlaybackState.Stopped; ended = true; }
					}
					Array.Clear(buffer, read, count - read);
					// Volume scales only IEEE-float samples here and is ignored for other
					// encodings, while NAudio sets the device volume whatever the format.
					if (format.Encoding == WaveFormatEncoding.IeeeFloat && Volume != 1f)
						foreach (ref var sample in MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, count))) sample *= Volume;
					if (speaker != null) { speaker.Write(buffer, 0, count); speaker.Flush(); }
					played += (double)(count / format.BlockAlign) / format.SampleRate;
				}
				// PlaybackStopped is raised on the pump thread, and by Stop on the caller's;
				// NAudio posts it to the synchronization context captured at creation when there
				// is one.
				if (ended) PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
			}
		}
	}

	public class AudioFileReader : WaveStream, ISampleProvider
	{
		readonly WaveFileReader wav;
		readonly ISampleProvider wavSamples;
		readonly MpegFile mp3;
		readonly WaveFormat format;
		float[] floats = new float[0];

		public AudioFileReader(string fileName)
		{
			// Only .wav and .mp3 are read; NAudio also opens other formats through Media
			// Foundation.
			switch (Path.GetExtension(fileName).ToLowerInvariant())
			{
				case ".wav":
					wav = new WaveFileReader(fileName);
					wavSamples = wav.ToSampleProvider();
					break;
				case ".mp3":
					mp3 = new MpegFile(fileName);
					break;
				default:
					throw new InvalidDataException("Unsupported audio file: " + Path.GetFileName(fileName));
			}
			format = WaveFormat.CreateIeeeFloatWaveFormat(mp3?.SampleRate ?? wav.WaveFormat.SampleRate, mp3?.Channels ?? wav.WaveFormat.Channels);
		}

		public override WaveFormat WaveFormat => format;

		// In bytes of float samples.
		public override long Length => mp3 != null ? mp3.Length : wav.Length / wav.BlockAlign * format.BlockAlign;

		public override long Position
		{
			get => mp3 != null ? mp3.Position : wav.Position / wav.BlockAlign * format.BlockAlign;
			set
			{
				if (mp3 != null) mp3.Position = value;
				else wav.Position = value / format.BlockAlign * wav.BlockAlign;
			}
		}

		public int Read(float[] buffer, int offset, int count) => mp3 != null ? mp3.ReadSamples(buffer, offset, count) : wavSamples.Read(buffer, offset, count);

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (floats.Length < count / 4) floats = new float[count / 4];
			var read = Read(floats, 0, count / 4);
			Buffer.BlockCopy(floats, 0, buffer, offset, read * 4);
			return read * 4;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing) { wav?.Dispose(); mp3?.Dispose(); }
			base.Dispose(disposing);
		}
	}
}
