/*
 * Plays captured audio through XAudio2. Init creates the engine and the mastering voice, and Step1
 * then makes the source voice in the output format. Rec_ply loops while Audio records: it takes
 * chunks off Audio.wave_rec under the write lock and turns each one into PCM bytes through
 * New_pcm.Set_next, Buf_trans and Final_pcm. It then submits the bytes to the voice. Each
 * submitted stream stays in played until the voice's queued count drops below the number of kept
 * streams, and only then is it disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SharpDX;
using SharpDX.Multimedia;
using SharpDX.XAudio2;

namespace game_01 {
	/// <summary>
	/// XAudio2 player of the live monitoring: plays the chunks that Audio captures, up-sampled
	/// and spread over the speakers by New_pcm.
	/// </summary>
	class Xa2_mus {
		public int mil_sec;
		public bool rb_5ch, rb_sur;

		private XAudio2 xa;
		private MasteringVoice mas;
		private SourceVoice sou;
		// Buffers stay pinned until the voice has played them.
		private readonly Queue<DataStream> played = new Queue<DataStream> ();
		private bool rec;
		private byte bit;
		private int chs;
		private int hz;

		//?.?ch（51は5.1で6）
		private static int Ch_num (byte ch) => ch / 10 + ch % 10;

		public bool Init (byte ch, int hz) {
			try {
				xa = new XAudio2 ();
				// Ch_num adds the tens and units digits, so 51 gives 5 + 1 = 6 channels and 20
				// gives 2.
				mas = new MasteringVoice (xa,Ch_num (ch),hz);
				return true;
			} catch (Exception) {
				// Any failure while creating the engine or the mastering voice gives false, and xa
				// may already be set by then.
				return false;
			}
		}

		public void Step1 (string fil_n, bool rec, float vol, byte ch, int hz, byte bit) {
			this.rec = rec;
			this.bit = bit;
			this.hz = hz;
			chs = Ch_num (ch);
			mas.SetVolume (vol);

			// The depth comes from Frm1_c.bit rather than from the bit argument. At 32 the samples
			// are IEEE floats; at any other depth they are integer PCM.
			var fmt = Frm1_c.bit == 32 ? WaveFormat.CreateIeeeFloatWaveFormat (hz,chs) : new WaveFormat (hz,Frm1_c.bit,chs);
			sou = new SourceVoice (xa,fmt);
		}

		public void Total_volume (float vol) {
			mas.SetVolume (vol);
		}

		public int Xa_bit () {
			return bit;
		}

		//１バッファの録音サンプル数
		public static int Xa_sam () {
			// Uses integer arithmetic, so 48000 Hz with a latency of 10 ms gives 480 samples.
			return Audio.rec_hz * Frm1_c.latency / 1000;
		}

		public void Rec_ply (ref ReaderWriterLockSlim lck, int rec_hz) {
			// bak carries the previous chunk's channels into Buf_trans, and it starts as two empty
			// channels.
			var bak = new float [][] { new float [0], new float [0] };
			sou.Start ();

			while (Audio.IsRecording) {
				byte [] chunk = null;
				var cou = 0;
				lck.EnterWriteLock ();
				if ((cou = Audio.wave_rec.Count) > 0) {
					chunk = Audio.wave_rec [0];
					Audio.wave_rec.RemoveAt (0);
				}
				lck.ExitWriteLock ();

				// The null start marker is dropped.
				if (chunk == null) {
					// The thread sleeps only when the list was empty, so a null entry followed by
					// waiting chunks is passed over at once.
					if (cou == 0) { Thread.Sleep (1); }
					continue;
				}

				decimal sample = hz;
				var dat = New_pcm.Set_next (chunk,ref sample,rec_hz,bit,false);
				// A null from Set_next ends playback and leaves the voice running.
				if (dat == null) { return; }
				New_pcm.Buf_trans (hz,0,dat,chs,bak,rb_5ch,rb_sur,out var ary,0,0);
				bak = dat;
				var pcm = New_pcm.Final_pcm (ary,Frm1_c.bit);

				// This is back-pressure: no new buffer is submitted while more than wait_depth
				// buffers are still queued.
				while (sou.State.BuffersQueued > New_pcm.wait_depth) {
					Thread.Sleep (1);
				}
				var st = DataStream.Create (pcm,true,false);
				sou.SubmitSourceBuffer (new AudioBuffer { Stream = st, AudioBytes = pcm.Length, Flags = BufferFlags.EndOfStream },null);
				played.Enqueue (st);
				// Frees the oldest streams beyond the voice's queued count. This relies on the
				// voice finishing buffers in the order they were submitted.
				while (played.Count > sou.State.BuffersQueued) {
					played.Dequeue ().Dispose ();
				}
			}
		}

		public void Dispose () {
			// The null-conditional calls let Dispose run after a failed Init or before Step1.
			sou?.Stop ();
			sou?.DestroyVoice ();
			sou?.Dispose ();
			mas?.Dispose ();
			xa?.Dispose ();
			while (played.Count > 0) {
				played.Dequeue ().Dispose ();
			}
		}
	}
}
