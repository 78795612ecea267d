// Stand-in for SharpDX's XAudio2 (the speakers): the real XAudio2 needs Windows' audio output devices.
// Source voices play on a Stopwatch clock and append what they played to the WAV file named by PLAYBACK_WAV.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SharpDX.Multimedia;

namespace SharpDX.XAudio2 {
	public class XAudio2 : IDisposable {
		internal volatile float master_volume = 1f;
		public void Dispose () { }
	}

	public class Voice : IDisposable {
		public virtual void DestroyVoice () { }
		public void Dispose () => DestroyVoice ();
	}

	public class MasteringVoice : Voice {
		private readonly XAudio2 device;
		/// <summary>
		/// This stub ignores inputChannels and inputSampleRate, whereas XAudio2 creates the
		/// mastering voice with that channel count and rate.
		/// </summary>
		public MasteringVoice (XAudio2 device, int inputChannels, int inputSampleRate) {
			this.device = device;
		}
		public void SetVolume (float volume) => device.master_volume = volume;
	}

	public enum BufferFlags { None = 0, EndOfStream = 64 }

	public class AudioBuffer {
		public DataStream Stream;
		public int AudioBytes;
		public BufferFlags Flags;
	}

	public struct VoiceState {
		public int BuffersQueued;
	}

	public class SourceVoice : Voice {
		private readonly XAudio2 device;
		private readonly WaveFormat format;
		private readonly Queue<(byte[] data, double end)> queue = new Queue<(byte[] data, double end)> ();
		private readonly Stopwatch clock = new Stopwatch ();
		private double last_end;
		private NAudio.Wave.WaveFileWriter writer;

		public SourceVoice (XAudio2 device, WaveFormat sourceFormat) {
			this.device = device;
			format = sourceFormat;
			var path = Environment.GetEnvironmentVariable ("PLAYBACK_WAV");
			if (!string.IsNullOrEmpty (path)) {
				writer = new NAudio.Wave.WaveFileWriter (path, format.Encoding == WaveFormatEncoding.IeeeFloat
					? NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat (format.SampleRate, format.Channels)
					: new NAudio.Wave.WaveFormat (format.SampleRate, format.BitsPerSample, format.Channels));
			}
		}

		public VoiceState State {
			get {
				lock (queue) {
					Advance ();
					return new VoiceState { BuffersQueued = queue.Count };
				}
			}
		}

		public void SubmitSourceBuffer (AudioBuffer bufferRef, uint[] decodedXMWAPacketInfo) {
			lock (queue) {
				Advance ();
				var data = new byte [bufferRef.AudioBytes];
				// The stub copies the bytes at submit time, so it no longer needs the caller's
				// memory. XAudio2 reads the caller's buffer until that buffer has finished
				// playing.
				Marshal.Copy (bufferRef.Stream.DataPointer, data, 0, data.Length);
				last_end = (queue.Count > 0 ? last_end : clock.Elapsed.TotalSeconds) + (double)data.Length / format.AverageBytesPerSecond;
				queue.Enqueue ((data, last_end));
			}
		}

		public void Start () {
			lock (queue) {
				clock.Start ();
			}
		}

		public void Stop () {
			lock (queue) {
				Advance ();
				clock.Stop ();
			}
		}

		public override void DestroyVoice () {
			lock (queue) {
				Advance ();
				writer?.Dispose ();
				writer = null;
			}
		}

		private void Advance () {
			var now = clock.Elapsed.TotalSeconds;
			while (queue.Count > 0 && queue.Peek ().end <= now) {
				var b = queue.Dequeue ().data;
				if (writer == null) {
					continue;
				}
				var v = device.master_volume;
				var n = format.BitsPerSample / 8;
				var max = (1L << (n * 8 - 1)) - 1;
				for (var i = 0; i + n <= b.Length; i += n) {
					if (format.Encoding == WaveFormatEncoding.IeeeFloat) {
						BitConverter.GetBytes (BitConverter.ToSingle (b, i) * v).CopyTo (b, i);
						continue;
					}
					long s = (sbyte)b [i + n - 1];
					for (var k = n - 2; k >= 0; k--) {
						s = s << 8 | b [i + k];
					}
					s = (long)Math.Max (-max - 1, Math.Min (max, Math.Round (s * (double)v)));
					for (var k = 0; k < n; k++) {
						b [i + k] = (byte)(s >> (8 * k));
					}
				}
				writer.Write (b, 0, b.Length);
			}
		}
	}
}
