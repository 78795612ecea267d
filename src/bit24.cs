/*
 * Packs stereo float samples into interleaved byte frames, with either three bytes or four bytes
 * per channel. Int24 and UInt24 hold a value as three bytes, low byte first; A_bit24 scales a
 * sample by Int24.MaxValue and splits it into those bytes. Ret_24bit and Ret_32bit size the output
 * from the left channel, cut it into frame-aligned byte ranges with Audio.Tsk_init_ary, and fill
 * each range either in sequence or through Parallel.For, stopping early when stop_end is set.
 */
using System;
using System.Threading.Tasks;
using static game_01.Simd1_cls;
using static game_01.Frm1_c;
using System.Runtime.CompilerServices;

namespace game_01 {
	/// <summary>
	/// Keeps the low three bytes of value, low byte first; higher bits are dropped.
	/// </summary>
	public struct UInt24 {
		readonly byte _b0;
		readonly byte _b1;
		readonly byte _b2;

		public UInt24 (uint value) {
			_b0 = (byte)(value & 0x000000FF);
			_b1 = (byte)((value >> 8) & 0x000000FF);
			_b2 = (byte)((value >> 16) & 0x000000FF);
		}
	}

	public struct Int24 {
		#region フィールド
		readonly byte _b0;
		readonly byte _b1;
		readonly byte _b2;
		#endregion

		#region コンストラクタ
		public Int24 (int value) {
			_b0 = (byte)(value & 0x000000FF);
			_b1 = (byte)((value >> 8) & 0x000000FF);
			_b2 = (byte)((value >> 16) & 0x000000FF);
		}

		public Int24 ((byte, byte, byte) ary) {
			_b0 = ary.Item1;
			_b1 = ary.Item2;
			_b2 = ary.Item3;
		}
		#endregion

		#region プロパティ
		public static int MaxValue => A_bit24._max;

		public static int MinValue => A_bit24._min;

		/// <summary>
		/// Sign-extends from bit 23: a top byte above 0x7F fills the upper byte, so bytes (0x00,
		/// 0x00, 0x80) read as -8388608.
		/// </summary>
		public int Value =>
			_b2 > 0x7F
				? _b0 | (_b1 << 8) | (_b2 << 16) | unchecked((int)0xFF000000)
				: _b0 | (_b1 << 8) | (_b2 << 16);

		public byte [] Nor_ary_all => new byte [] { _b0, _b1, _b2 };

		public (byte, byte, byte) Fast_ary_all => (_b0, _b1, _b2);

		public byte Ary0 => _b0;

		public byte Ary1 => _b1;

		public byte Ary2 => _b2;
		#endregion

	}

	public class A_bit24 {
		/// <summary>
		/// Signed 24-bit range, 8388607 down to -8388608.
		/// </summary>
		public static readonly int _max = (int)(Math.Pow (2.0, 23.0) - 1);
		public static readonly int _min = (int)-Math.Pow (2.0, 23.0);

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static (byte, byte, byte) Get_24int (byte [] org, int start) {
			var span = new Span<byte> (org,start,3);
			return (span [0],span [1],span [2]);
		}

		public static byte [] Nor_Dob_to_Value24 (double flo) {
			// The cast truncates toward zero, so 0.5 gives 4194303.5 and then 4194303.
			return new Int24 ((int)(flo * Int24.MaxValue)).Nor_ary_all;
		}

		public static (byte, byte, byte) Fast_Dob_to_Value24 (double flo) {
			return new Int24 ((int)(flo * Int24.MaxValue)).Fast_ary_all;
		}

		//サンプル数から求める場合はこっち

		public static byte [] Ret_24bit (float [] dat_l,float [] dat_r,int para,int bun) {
			// Six bytes per frame, left then right; dat_r is read up to dat_l.Length - 1. With
			// para 1 up to bun ranges run here and stop_end returns null; otherwise Parallel.For
			// runs para ranges, and stop_end only ends the current range, so the array is still
			// returned.
			byte [] byt = new byte [dat_l.Length * 6];
			int para_cou = 0;

			if (para == 1) {
				Audio.Tsk_init_ary (
					out _,
					out para_cou,
					out var start0,
					bun,
					dat_l.Length * 6,
					6
					);

				for (int i = 0; i < para_cou; i++) {
					int s = start0 [i];
					int e = start0 [i + 1];

					var id = 0;
					// Range boundaries are multiples of 6, so i2 / 6 is the sample index.
					for (int i2 = s; i2 < e; i2 += 6) {
						id = i2 / 6;

						//左
						var ka = Fast_Dob_to_Value24 (dat_l [id]);
						byt [i2] = ka.Item1;
						byt [i2 + 1] = ka.Item2;
						byt [i2 + 2] = ka.Item3;


						//右
						ka = Fast_Dob_to_Value24 (dat_r [id]);
						byt [i2 + 3] = ka.Item1;
						byt [i2 + 4] = ka.Item2;
						byt [i2 + 5] = ka.Item3;
					}

					if (stop_end) {
						return null;
					}
				}
			} else {
				Audio.Tsk_init_ary (
					out _,
					out para_cou,
					out var start,
					para,
					dat_l.Length * 6,
					6
					);

				Parallel.For (0,para_cou,thed,(n) => {
					int s = start [n];
					int e = start [n + 1];

					var id = 0;
					for (int i = s; i < e; i += 6) {
						id = i / 6;

						//左
						var ka = Fast_Dob_to_Value24 (dat_l [id]);
						byt [i] = ka.Item1;
						byt [i + 1] = ka.Item2;
						byt [i + 2] = ka.Item3;

						//右
						ka = Fast_Dob_to_Value24 (dat_r [id]);
						byt [i + 3] = ka.Item1;
						byt [i + 4] = ka.Item2;
						byt [i + 5] = ka.Item3;
					}
					if (stop_end) {
						return;
					}
				});
			}

			return byt;
		}
	}

	public class A_bit32 {
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static byte [] Flo_to_byte (float flo) {
			return BitConverter.GetBytes (flo);
		}

		public static byte [] Ret_32bit (float [] dat_l,float [] dat_r,int para,int bun) {
			// Eight bytes per frame: the four BitConverter bytes of the left float, then those of
			// the right float.
			byte [] byt = new byte [dat_l.Length * 8];
			int para_cou = 0;

			if (para == 1) {
				Audio.Tsk_init_ary (
					out _,
					out para_cou,
					out var start0,
					bun,
					dat_l.Length * 8,
					8
					);

				for (int tsk = 0; tsk < para_cou;tsk++) {
					int s = start0 [tsk];
					int e = start0 [tsk + 1];

					byte [] byte_l;
					byte [] byte_r;

					int id = 0;
					for (int n = s; n < e; n += 8) {
						// n moves in steps of 8 from an aligned boundary, so n >> 3 is the sample
						// index, e.g. n 24 gives sample 3.
						id = n >> 3;

						//左
						byte_l = Flo_to_byte (dat_l [id]);

						//右
						byte_r = Flo_to_byte (dat_r [id]);

						//格納
						for (int n2 = 0; n2 < 4; n2++) {
							byt [n + n2] = byte_l [n2];
							byt [n + n2 + 4] = byte_r [n2];
						}
					}

					if (stop_end) {
						return null;
					}
				}
			} else {
				Audio.Tsk_init_ary (
					out _,
					out para_cou,
					out var start,
					para,
					dat_l.Length * 8,
					8
					);

				Parallel.For (0,para_cou,thed,(n) => {
					int s = start [n];
					int e = start [n + 1];

					byte [] byte_l;
					byte [] byte_r;

					int id = 0;

					for (int n2 = s; n2 < e; n2 += 8) {
						id = n2 >> 3;

						//左
						byte_l = Flo_to_byte (dat_l [id]);

						//右
						byte_r = Flo_to_byte (dat_r [id]);

						//格納
						for (int n3 = 0; n3 < 4; n3++) {
							byt [n2 + n3] = byte_l [n3];
							byt [n2 + n3 + 4] = byte_r [n3];
						}
					}

					if (stop_end) {
						return;
					}
				});
			}

			return byt;
		}
	}
}
