// Stand-in for NAudio's WASAPI capture (the microphone): the real classes need Windows' audio devices.
// The one capture endpoint is the WAV file named by CAPTURE_WAV; recording plays its samples back in real time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi {
	public enum DataFlow { Render, Capture, All }
	public enum DeviceState { Active = 1 }
	public enum AudioClientShareMode { Shared, Exclusive }

	public class MMDeviceEnumerator : IDisposable {
		public IEnumerable<MMDevice> EnumerateAudioEndPoints (DataFlow dataFlow, DeviceState stateMask) {
			var path = Environment.GetEnvironmentVariable ("CAPTURE_WAV");
			return dataFlow != DataFlow.Render && File.Exists (path) ? new [] { new MMDevice (path) } : new MMDevice [0];
		}
		public MMDevice GetDevice (string id) => new MMDevice (id);
		public void Dispose () { }
	}

	public class MMDevice : IDisposable {
		internal MMDevice (string path) {
			ID = Path.GetFullPath (path);
			using (var reader = new WaveFileReader (ID)) {
				// sox writes an extensible header above 16 bits: its sub-format tag (1 PCM, 3 float) counts.
				var f = reader.WaveFormat;
				if (f.Encoding == WaveFormatEncoding.Extensible && f is WaveFormatExtraData x) {
					f = BitConverter.ToUInt16 (x.ExtraData, 6) == 3 ? WaveFormat.CreateIeeeFloatWaveFormat (f.SampleRate, f.Channels) : new WaveFormat (f.SampleRate, f.BitsPerSample, f.Channels);
				}
				AudioClient = new AudioClient { format = f };
			}
		}
		public string FriendlyName => Path.GetFileName (ID);
		public string ID { get; }
		public AudioEndpointVolume AudioEndpointVolume { get; } = new AudioEndpointVolume ();
		public AudioClient AudioClient { get; }
		public void Dispose () { }
	}

	public class AudioEndpointVolume {
		/// <summary>
		/// Mute is only a stored flag in this stub; NAudio's setter mutes the endpoint itself.
		/// </summary>
		public bool Mute { get; set; }
	}

	public class AudioClient {
		internal WaveFormat format;
		/// <summary>
		/// Only the WAV file's exact format counts as supported here, whatever the share mode;
		/// NAudio asks the device's audio client.
		/// </summary>
		public bool IsFormatSupported (AudioClientShareMode shareMode, WaveFormat desiredFormat) =>
			desiredFormat.Encoding == format.Encoding && desiredFormat.SampleRate == format.SampleRate
			&& desiredFormat.BitsPerSample == format.BitsPerSample && desiredFormat.Channels == format.Channels;
	}

	public class WasapiCapture : IDisposable {
		private readonly string file_path;
		private WaveFileReader reader;
		private Thread run_thread;
		private volatile bool running;

		public WasapiCapture (MMDevice device) {
			file_path = device.ID;
			WaveFormat = device.AudioClient.format;
		}
		public WaveFormat WaveFormat { get; set; }
		public event EventHandler<WaveInEventArgs> DataAvailable;
		public event EventHandler<StoppedEventArgs> RecordingStopped;

		public void StartRecording () {
			reader = new WaveFileReader (file_path);
			running = true;
			run_thread = new Thread (Run) { IsBackground = true };
			run_thread.Start ();
		}

		private void Run () {
			var fmt = reader.WaveFormat;
			var len = fmt.AverageBytesPerSecond / 100 / fmt.BlockAlign * fmt.BlockAlign;
			var clock = Stopwatch.StartNew ();
			for (long n = 1; running; n++) {
				var wait = n * 10 - clock.ElapsedMilliseconds;
				if (wait > 0) {
					Thread.Sleep ((int)wait);
				}
				var buf = new byte [len];
				for (int got = 0, r; got < len && (r = reader.Read (buf, got, len - got)) > 0; got += r) { }
				DataAvailable?.Invoke (this, new WaveInEventArgs (buf, len));
			}
		}

		private void Halt () {
			running = false;
			if (run_thread != null && run_thread != Thread.CurrentThread) {
				run_thread.Join ();
			}
			run_thread = null;
		}

		/// <summary>
		/// The stub raises RecordingStopped synchronously on the caller once the thread has joined.
		/// NAudio's WasapiCapture only requests the stop and raises the event when its capture
		/// thread finishes.
		/// </summary>
		public void StopRecording () {
			Halt ();
			RecordingStopped?.Invoke (this, new StoppedEventArgs ());
		}

		public void Dispose () {
			Halt ();
			reader?.Dispose ();
			reader = null;
		}
	}
}
