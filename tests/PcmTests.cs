/*
 * Tests feed 16-bit stereo capture bytes through Set_next to 192 kHz float channels, then
 * Buf_trans into six-channel Vec_ary blocks, then Final_pcm into packed PCM, and require the ALU,
 * AVX and SSE2 paths to give identical bytes. They share static state (Frm1_c.delay,
 * Frm1_c.delay2, New_pcm.wait_save_a and the flags Env.Simd sets), so each test sets what it
 * relies on before calling. The remaining tests check Wait_add's delays across blocks,
 * Tsk_init_ary's slicing, Flo_wav2's decoding and Flo_rear's running mean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace game_01.Tests {
	/// <summary>
	/// The PCM pipeline Set_next, Buf_trans (Wait_add) and Final_pcm, and the rules it rests on.
	/// </summary>
	public class PcmTests {
		/// <summary>
		/// The mean of these two values, 0.3, is the previous centre that the first LFE sample is
		/// averaged with, as Cen (-1) expects below.
		/// </summary>
		static readonly float [][] bak = { new float [] { 0.2f }, new float [] { 0.4f } };

		// 16-bit stereo at 48 kHz, as the capture hands it on.
		static byte [] Capture (int frames) {
			// Four bytes a frame: a left and a right 16-bit sample in machine byte order.
			var b = new byte [frames * 4];
			for (int k = 0; k < frames; k++) {
				// Peaks of 29000 and 16000 stay under 32767, so the cast never overflows, and the
				// differing frequencies keep left and right apart.
				BitConverter.GetBytes ((short)(29000 * Math.Sin (k * 0.01))).CopyTo (b,k * 4);
				BitConverter.GetBytes ((short)(16000 * Math.Cos (k * 0.013))).CopyTo (b,k * 4 + 2);
			}
			return b;
		}

		static (float [][] up, Vec_ary [] ary) Pipeline (byte [] cap, int rate, bool rb_5, bool real) {
			decimal sample = 192000;
			var up = New_pcm.Set_next (cap,ref sample,rate,16,false);
			New_pcm.Buf_trans (192000,0,up,6,bak,rb_5,real,out var ary,0,0);
			return (up, ary);
		}

		[Fact]
		public void Pipeline_gives_the_same_bytes_on_the_alu_avx_and_sse2_paths_and_spreads_5_1 () {
			Frm1_c.delay = 0;
			Frm1_c.delay2 = 0;
			var cap = Capture (2001);
			var pcm = new List<byte []> ();
			float [][] up = null;
			foreach (var (simd, avx) in new [] { (false, false), (true, true), (true, false) }) {
				Env.Simd (simd,avx,false);
				var p = Pipeline (cap,48000,false,false);
				up = p.up;
				// Buf_trans records the path it took: 0 for ALU, 1 for AVX, 2 for SSE2.
				Assert.Equal (simd ? (avx ? 1 : 2) : 0,p.ary [0].simd_type);
				pcm.Add (New_pcm.Final_pcm (p.ary,16));
			}
			Assert.Equal (pcm [0],pcm [1]);
			Assert.Equal (pcm [0],pcm [2]);

			// 2001 frames at 48 kHz become 8004 samples at 192 kHz.
			Assert.Equal (2001 * 4,up [0].Length);
			// Six 2-byte samples per frame: 8004 * 12 = 96048 bytes.
			Assert.Equal (up [0].Length * 6 * 2,pcm [0].Length);
			double Cen (int i) => i < 0 ? 0.3 : ((double)up [0] [i] + up [1] [i]) / 2;
			for (int i = 0; i < up [0].Length; i++) {
				// Channel order is front left, front right, centre (mean of left and right), LFE
				// (mean of this and the previous centre), then rear left and right as copies of
				// the fronts.
				var want = new [] { up [0] [i], up [1] [i], Cen (i), (Cen (i) + Cen (i - 1)) / 2, up [0] [i], up [1] [i] };
				for (int c = 0; c < 6; c++) {
					// Every channel is scaled by 0.5; for example want 0.6 gives 9830.1, so 9829
					// to 9831 is accepted to allow for rounding.
					Assert.InRange (BitConverter.ToInt16 (pcm [0],(i * 6 + c) * 2),(int)(want [c] * 0.5 * 32767) - 1,(int)(want [c] * 0.5 * 32767) + 1);
				}
			}
		}

		[Fact]
		public void Buf_trans_silences_the_LFE_for_5_channels_and_takes_the_rear_difference_for_surround () {
			Frm1_c.delay = 0;
			Frm1_c.delay2 = 0;
			Env.Simd (false,false,false);
			var (up, ary) = Pipeline (Capture (400),48000,true,true);
			var dou = ary.SelectMany (a => a.dou [3]).ToArray ();
			Assert.All (dou,v => Assert.Equal (0,v));
			var rl = ary.SelectMany (a => a.dou [4]).ToArray ();
			var rr = ary.SelectMany (a => a.dou [5]).ToArray ();
			for (int i = 0; i < rl.Length; i++) {
				// Rear left is (L - R) / 2 and rear right its negation, to six decimal places.
				Assert.Equal ((up [0] [i] - up [1] [i]) * 0.5,rl [i],6);
				Assert.Equal ((up [1] [i] - up [0] [i]) * 0.5,rr [i],6);
			}
		}

		[Fact]
		public void Final_pcm_packs_24_and_32_bits_alike_on_every_path_and_clamps () {
			Frm1_c.delay = 0;
			Frm1_c.delay2 = 0;
			foreach (var bit in new [] { 24, 32 }) {
				var pcm = new List<byte []> ();
				foreach (var (simd, avx) in new [] { (false, false), (true, true), (true, false) }) {
					Env.Simd (simd,avx,false);
					// From 44.1 kHz the last vectors are padded.
					var (up, ary) = Pipeline (Capture (1001),44100,false,false);
					pcm.Add (New_pcm.Final_pcm (ary,bit));
					// Bytes per sample are bit / 8: 3 for 24 bits, 4 for 32.
					Assert.Equal (up [0].Length * 6 * bit / 8,pcm.Last ().Length);
				}
				Assert.Equal (pcm [0],pcm [1]);
				Assert.Equal (pcm [0],pcm [2]);
			}
			var loud = new Vec_ary { dou = new [] { new double [] { 2, -2 } } };
			// Out-of-range values clamp to +32767 and -32767, so the negative side stops at 0x8001
			// rather than 0x8000.
			Assert.Equal (new byte [] { 0xff, 0x7f, 0x01, 0x80 },Simd1_cls.Flo_to_bit16_alu (loud));
			Assert.Equal (new byte [] { 0xff, 0xff, 0x7f, 0x01, 0x00, 0x80 },Simd1_cls.Flo_to_bit24_alu (loud));
		}

		[Fact]
		public void Wait_add_delays_the_fronts_by_half_and_the_rears_by_all_of_delay2_across_blocks () {
			Frm1_c.delay = 20.5f;
			Frm1_c.delay2 = 20f;
			// Cleared so no tail carried over from an earlier test enters block 0.
			New_pcm.wait_save_a = null;
			const int len = 5000;
			// Each value encodes channel * 100000 plus its absolute sample index plus one, so any
			// 0 is inserted silence and any other value shows where it came from.
			float [][] Blk (int b) => Enumerable.Range (0,6).Select (c => Enumerable.Range (0,len).Select (i => (float)(c * 100000 + b * len + i + 1)).ToArray ()).ToArray ();

			var b0 = Blk (0);
			// 192000 * 20 / 1000 samples
			Assert.Equal (3840,New_pcm.Wait_add (ref b0,192000,0));
			var b1 = Blk (1);
			New_pcm.Wait_add (ref b1,192000,0);

			Assert.Equal (0,b0 [0] [1919]);
			Assert.Equal (1,b0 [0] [1920]);
			Assert.Equal (0,b0 [5] [3839]);
			Assert.Equal (Blk (0) [2],b0 [2]);
			Assert.Equal (Blk (1) [3],b1 [3]);
			// Block 1 begins with block 0's carried-over front tail: 100000 + 5000 - 1920 + 1.
			Assert.Equal (100000 + len - 1920 + 1,b1 [1] [0]);
			Assert.Equal (400000 + len - 3840 + 1,b1 [4] [0]);
			// The delay shifts samples across blocks without changing a block's length.
			Assert.Equal (len,b1 [4].Length);
		}

		[Fact]
		public void Tsk_init_ary_cuts_whole_frames_and_never_more_slices_than_items () {
			Env.Simd (false,false,false);
			Audio.Tsk_init_ary (out _,out var tsk,out var start,3,1000,4);
			Assert.Equal (3,tsk);
			// Slice starts fall on multiples of 4 (332 = 83 * 4) and the last slice takes the
			// rest.
			Assert.Equal (new [] { 0, 332, 664, 1000 },start);
			Audio.Tsk_init_ary (out _,out tsk,out start,3,2);
			// Two items asked for in three slices yield starts 0, 1, 2, one slice per item.
			Assert.Equal (new [] { 0, 1, 2 },start);
			Audio.Tsk_init_ary (out _,out tsk,out start,3,0);
			Assert.Equal (1,tsk);
			Assert.Equal (new [] { 0, 0 },start);
		}

		[Fact]
		public void Flo_wav2_reads_8_16_24_and_32_bit_stereo () {
			// 8-bit is unsigned: 0 maps to -1 and 192 to (192 - 128) / 128 = 0.5.
			Bit_conv1.Flo_wav2 (new byte [] { 0, 192 },out var l,out var r,8);
			Assert.Equal ((-1f, 0.5f),(l [0], r [0]));
			Bit_conv1.Flo_wav2 (new byte [] { 0, 0x40, 0, 0x80 },out l,out r,16);
			Assert.Equal ((0.5f, -1f),(l [0], r [0]));
			// 0xc00000 and 0x400000 are -4194304 and 4194304, which over 2^23 give -0.5 and 0.5.
			Bit_conv1.Flo_wav2 (new byte [] { 0, 0, 0xc0, 0, 0, 0x40 },out l,out r,24);
			Assert.Equal ((-0.5f, 0.5f),(l [0], r [0]));
			// 32-bit samples are taken as floats unchanged, with -2 kept unclamped.
			Bit_conv1.Flo_wav2 (BitConverter.GetBytes (0.25f).Concat (BitConverter.GetBytes (-2f)).ToArray (),out l,out r,32);
			Assert.Equal ((0.25f, -2f),(l [0], r [0]));
		}

		[Fact]
		public void Flo_rear_is_the_running_mean_of_the_last_num_values () {
			var dat = new [] { new List<float> (), new List<float> () };
			var lng = (0.0, 0.0);
			var got = new List<(double, double)> ();
			foreach (var v in new [] { 1f, 2f, 3f, 4f }) {
				// dat and lng carry state between calls; with a window of 3, the fourth call
				// averages 2, 3 and 4 to give 3.
				got.Add (New_pcm.Flo_rear (3,(v, -v),ref dat,ref lng));
			}
			Assert.Equal (new [] { (1.0, -1.0), (1.5, -1.5), (2.0, -2.0), (3.0, -3.0) },got);
		}
	}
}
