using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using static game_01.Frm1_c;

namespace game_01 {
	/// <summary>
	/// Slice arithmetic behind Audio and New_pcm: interpolation for up-sampling and pitch, the
	/// channel layout of Buf_trans and the packing into 16, 24 and 32-bit bytes. The _alu, _fma,
	/// _sse2_only and _sse2_fma forms give the same samples and differ only in their arithmetic.
	/// </summary>
	static class Simd1_cls {

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static float Leap_single (float a, double b, double lep) {
			return (float)(a + (b - a) * lep);
		}

		#region 補間

		//左右の線形補間 form 0:alu 1:alu_fma 2:sse2_only 3:sse2_fma
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		private static void Leap_lr (int form, float [] l, float [] r, int i, double t, out float vl, out float vr) {
			// The last sample holds.
			var i2 = i + 1 < l.Length ? i + 1 : i;
			double l0 = l [i];
			double r0 = r [i];
			var dl = l [i2] - l0;
			var dr = r [i2] - r0;

			switch (form) {
				case 0:
					vl = Leap_single (l [i],l [i2],t);
					vr = Leap_single (r [i],r [i2],t);
					return;
				case 1:
					var tt = Vector128.Create (t);
					vl = (float)Fma.MultiplyAdd (Vector128.Create (dl),tt,Vector128.Create (l0)).GetElement (0);
					vr = (float)Fma.MultiplyAdd (Vector128.Create (dr),tt,Vector128.Create (r0)).GetElement (0);
					return;
			}

			//SIMD 左右を一緒に
			var a = Vector128.Create (l0,r0);
			var d = Vector128.Create (dl,dr);
			var v = form == 2 ? Sse2.Add (a,Sse2.Multiply (d,Vector128.Create (t))) : Fma.MultiplyAdd (d,Vector128.Create (t),a);
			vl = (float)v.GetElement (0);
			vr = (float)v.GetElement (1);
		}

		/// <summary>
		/// Up-samples inputs [s, e): each input gives ina_1 samples, one more when the carry
		/// (ina2 at s) reaches 1, sample k at k * rev between dat[i] and dat[i + 1].
		/// </summary>
		private static void Flo_up (int form, decimal ina, decimal ina2, decimal rev, decimal ina_1, int s, int e, float [] dat_l, float [] dat_r, out float [] n, out float [] n2) {
			// The decimals become double once a slice; a carry within 1e-9 of 1 counts as 1.
			var stp = (double)(ina - ina_1);
			var car = (double)ina2;
			var rv = (double)rev;
			var one = (int)ina_1;
			if (car > 1 - 1e-9) { car -= 1; }

			n = new float [(e - s) * (one + 1)];
			n2 = new float [n.Length];
			var o = 0;
			for (int i = s; i < e; i++) {
				car += stp;
				var cnt = one;
				if (car > 1 - 1e-9) {
					cnt++;
					car -= 1;
				}
				for (int k = 0; k < cnt; k++, o++) {
					Leap_lr (form,dat_l,dat_r,i,k * rv,out n [o],out n2 [o]);
				}
			}
			Array.Resize (ref n,o);
			Array.Resize (ref n2,o);
		}

		public static void Flo_up_alu (decimal ina, decimal ina2, decimal rev, decimal ina_1, int s, int e, float [] dat_l, float [] dat_r, out float [] n, out float [] n2) =>
			Flo_up (0,ina,ina2,rev,ina_1,s,e,dat_l,dat_r,out n,out n2);

		public static void Flo_up_alu_fma (decimal ina, decimal ina2, decimal rev, decimal ina_1, int s, int e, float [] dat_l, float [] dat_r, out float [] n, out float [] n2) =>
			Flo_up (1,ina,ina2,rev,ina_1,s,e,dat_l,dat_r,out n,out n2);

		public static void Flo_up_sse2_only (decimal ina, decimal ina2, decimal rev, decimal ina_1, int s, int e, float [] dat_l, float [] dat_r, out float [] n, out float [] n2) =>
			Flo_up (2,ina,ina2,rev,ina_1,s,e,dat_l,dat_r,out n,out n2);

		public static void Flo_up_sse2_fma (decimal ina, decimal ina2, decimal rev, decimal ina_1, int s, int e, float [] dat_l, float [] dat_r, out float [] n, out float [] n2) =>
			Flo_up (3,ina,ina2,rev,ina_1,s,e,dat_l,dat_r,out n,out n2);

		/// <summary>
		/// (int)((e - s) * pitch) samples of the slice [s, e), sample j read at s + j / pitch.
		/// </summary>
		private static void High_tone_proc (int form, int s, int e, decimal pitch, float [][] wave, out float [] n, out float [] n2) {
			n = new float [(int)((e - s) * pitch)];
			n2 = new float [n.Length];
			var stp = (double)(decimal.One / pitch);
			var last = wave [0].Length - 1;

			for (int j = 0; j < n.Length; j++) {
				var p = s + j * stp;
				var i = Math.Min ((int)p,last);
				Leap_lr (form,wave [0],wave [1],i,p - i,out n [j],out n2 [j]);
			}
		}

		public static void High_tone_proc_alu (int s, int e, decimal pitch, float [][] wave, out float [] n, out float [] n2) =>
			High_tone_proc (0,s,e,pitch,wave,out n,out n2);

		public static void High_tone_proc_alu_fma (int s, int e, decimal pitch, float [][] wave, out float [] n, out float [] n2) =>
			High_tone_proc (1,s,e,pitch,wave,out n,out n2);

		public static void High_tone_proc_sse2_only (int s, int e, decimal pitch, float [][] wave, out float [] n, out float [] n2) =>
			High_tone_proc (2,s,e,pitch,wave,out n,out n2);

		public static void High_tone_proc_sse2_fma (int s, int e, decimal pitch, float [][] wave, out float [] n, out float [] n2) =>
			High_tone_proc (3,s,e,pitch,wave,out n,out n2);

		#endregion

		#region マルチチャンネル

		/// <summary>
		/// Samples [snow, under) of each output channel before its volume, in the layout of
		/// Buf_trans (6: FL FR C LFE RL RR, 4: FL FR RL RR, 3: FL FR C, 2: FL FR), and the
		/// Frm1_c volume of each channel.
		/// </summary>
		internal static double [][] Flo_pcm_raw (int snow, int under, int ch, float [][] dat, float [][] bak_dat, int cou, bool rb_5, bool real, out double [] vol) {
			//センター 0より前は前回のブロックの終わり
			double Cen (int k) {
				if (k >= 0) { return ((double)dat [0] [k] + dat [1] [k]) / 2; }
				var j = bak_dat [0].Length + k;
				return j >= 0 ? ((double)bak_dat [0] [j] + bak_dat [1] [j]) / 2 : 0;
			}

			var len = under - snow;
			var fl = new double [len];
			var fr = new double [len];
			var ce = new double [len];
			var lfe = new double [len];
			var rl = new double [len];
			var rr = new double [len];
			// The rear sources as Wait_add delayed them.
			var ra = ch == 6 ? 4 : 2;

			for (int i = 0; i < len; i++) {
				var x = snow + i;
				fl [i] = dat [0] [x];
				fr [i] = dat [1] [x];
				ce [i] = Cen (x);
				if (!rb_5 && ch == 6) {
					//移動平均
					for (int k = 0; k < cou; k++) {
						lfe [i] += Cen (x - k);
					}
					lfe [i] /= cou;
				}
				if (ch == 6 || ch == 4) {
					rl [i] = real ? dat [ra] [x] - dat [ra + 1] [x] : dat [ra] [x];
					rr [i] = real ? dat [ra + 1] [x] - dat [ra] [x] : dat [ra + 1] [x];
				}
			}

			switch (ch) {
				case 6:
					vol = new double [] { left, right, center, sub, rear_left, rear_right };
					return new double [][] { fl, fr, ce, lfe, rl, rr };
				case 4:
					vol = new double [] { left, right, rear_left, rear_right };
					return new double [][] { fl, fr, rl, rr };
				case 3:
					vol = new double [] { left, right, center };
					return new double [][] { fl, fr, ce };
				default:
					vol = new double [] { left, right };
					return new double [][] { fl, fr };
			}
		}

		public static double [][] Flo_pcm_alu (int pcm_num, int snow, int under, int ch, float [][] dat, float [][] bak_dat, int cou, bool rb_5, bool real, int rea_wait) {
			var ret = Flo_pcm_raw (snow,under,ch,dat,bak_dat,cou,rb_5,real,out var vol);
			for (int c = 0; c < ret.Length; c++) {
				for (int i = 0; i < ret [c].Length; i++) {
					ret [c] [i] *= vol [c];
				}
			}
			return ret;
		}

		/// <summary>
		/// Packs each channel w samples to a vector, the last vector zero-padded; make gets the
		/// padded samples, the index of the first and the channel's volume.
		/// </summary>
		internal static T [][] Dou_to_lanes<T> (double [][] raw, double [] vol, int w, Func<double [], int, double, T> make) {
			var ret = new T [raw.Length] [];
			for (int c = 0; c < raw.Length; c++) {
				var r = raw [c];
				Array.Resize (ref r,(r.Length + w - 1) / w * w);
				ret [c] = new T [r.Length / w];
				for (int i = 0; i < ret [c].Length; i++) {
					ret [c] [i] = make (r,i * w,vol [c]);
				}
			}
			return ret;
		}

		/// <summary>
		/// The samples of vectors of w lanes, with the padding lanes of the last vector dropped.
		/// </summary>
		internal static Vec_ary Lanes_to_dou<T> (T [][] vec, int w, int cko, Func<T, int, double> get) {
			var dou = new double [vec.Length] [];
			for (int c = 0; c < vec.Length; c++) {
				dou [c] = new double [vec [c].Length * w - (cko == 0 ? 0 : w - cko)];
				for (int i = 0; i < dou [c].Length; i++) {
					dou [c] [i] = get (vec [c] [i / w],i % w);
				}
			}
			return new Vec_ary { dou = dou, ch = dou.Length };
		}

		#endregion

		#region ｂｉｔ変換

		//チャンネルを１フレームずつ交互に並べる
		private static byte [] Flo_pack (double [][] dou, int size, Action<double, byte [], int> put) {
			var ret = new byte [dou [0].Length * dou.Length * size];
			var o = 0;
			for (int i = 0; i < dou [0].Length; i++) {
				for (int c = 0; c < dou.Length; c++, o += size) {
					put (dou [c] [i],ret,o);
				}
			}
			return ret;
		}

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		private static double Clamp1 (double v) => v > 1 ? 1 : v < -1 ? -1 : v;

		public static byte [] Flo_to_bit16_alu (Vec_ary f) => Flo_pack (f.dou,2,(v, b, o) => {
			var s = (short)(Clamp1 (v) * 32767);
			b [o] = (byte)s;
			b [o + 1] = (byte)(s >> 8);
		});

		public static byte [] Flo_to_bit24_alu (Vec_ary f) => Flo_pack (f.dou,3,(v, b, o) =>
			(b [o], b [o + 1], b [o + 2]) = A_bit24.Fast_Dob_to_Value24 (Clamp1 (v)));

		public static byte [] Flo_to_bit32_alu (Vec_ary f) => Flo_pack (f.dou,4,(v, b, o) =>
			A_bit32.Flo_to_byte ((float)v).CopyTo (b,o));

		#endregion
	}

	/// <summary>
	/// Flo_pcm_alu's values four to a Vector256 (AVX), and their bytes.
	/// </summary>
	static class Proc_avx {
		public static Vector256<double> [][] Flo_pcm_simd_avx (int pcm_num, int snow, int under, int ch, float [][] dat, float [][] bak_dat, int cou, bool rb_5, bool real, out int cko, int rea_wait) {
			var raw = Simd1_cls.Flo_pcm_raw (snow,under,ch,dat,bak_dat,cou,rb_5,real,out var vol);
			cko = (under - snow) % 4;
			return Simd1_cls.Dou_to_lanes (raw,vol,4,(r, i, v) =>
				Avx.Multiply (Vector256.Create (r [i],r [i + 1],r [i + 2],r [i + 3]),Vector256.Create (v)));
		}

		private static Vec_ary Dou (Vec_ary f) => Simd1_cls.Lanes_to_dou (f.v256,4,f.cko,(v, i) => v.GetElement (i));

		public static byte [] Flo_to_bit16_avx (Vec_ary f) => Simd1_cls.Flo_to_bit16_alu (Dou (f));

		public static byte [] Flo_to_bit24_avx (Vec_ary f) => Simd1_cls.Flo_to_bit24_alu (Dou (f));

		public static byte [] Flo_to_bit32_avx (Vec_ary f) => Simd1_cls.Flo_to_bit32_alu (Dou (f));
	}

	/// <summary>
	/// Flo_pcm_alu's values two to a Vector128 (SSE2), and their bytes.
	/// </summary>
	static class Proc_sse2 {
		public static Vector128<double> [][] Flo_pcm_simd_sse2 (int pcm_num, int snow, int under, int ch, float [][] dat, float [][] bak_dat, int cou, bool rb_5, bool real, out int cko, int rea_wait) {
			var raw = Simd1_cls.Flo_pcm_raw (snow,under,ch,dat,bak_dat,cou,rb_5,real,out var vol);
			cko = (under - snow) % 2;
			return Simd1_cls.Dou_to_lanes (raw,vol,2,(r, i, v) =>
				Sse2.Multiply (Vector128.Create (r [i],r [i + 1]),Vector128.Create (v)));
		}

		private static Vec_ary Dou (Vec_ary f) => Simd1_cls.Lanes_to_dou (f.v128,2,f.cko,(v, i) => v.GetElement (i));

		public static byte [] Flo_to_bit16_sse2 (Vec_ary f) => Simd1_cls.Flo_to_bit16_alu (Dou (f));

		public static byte [] Flo_to_bit24_sse2 (Vec_ary f) => Simd1_cls.Flo_to_bit24_alu (Dou (f));

		public static byte [] Flo_to_bit32_sse2 (Vec_ary f) => Simd1_cls.Flo_to_bit32_alu (Dou (f));
	}

	/// <summary>
	/// Interleaved stereo PCM to left and right floats.
	/// </summary>
	static class Bit_conv1 {
		public static void Flo_wav2 (byte [] dat, out float [] dat_l, out float [] dat_r, byte source_bit) {
			var by = source_bit >> 3;
			dat_l = new float [dat.Length / (by * 2)];
			dat_r = new float [dat_l.Length];

			for (int i = 0; i < dat_l.Length; i++) {
				dat_l [i] = To_flo (dat,i * by * 2,source_bit);
				dat_r [i] = To_flo (dat,i * by * 2 + by,source_bit);
			}
		}

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		private static float To_flo (byte [] dat, int p, byte bit) {
			switch (bit) {
				case 8:
					return (dat [p] - 128) / 128f;
				case 16:
					return BitConverter.ToInt16 (dat,p) / 32768f;
				case 24:
					return new Int24 (A_bit24.Get_24int (dat,p)).Value / 8388608f;
				default:
					return BitConverter.ToSingle (dat,p);
			}
		}
	}
}
