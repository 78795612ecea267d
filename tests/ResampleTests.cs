/*
 * Each test runs one input through every combination of the SSE2 and FMA flags set by Env.Simd and
 * checks the result against a closed formula, so all forms must agree within 1e-6. Flo_up_sampling
 * is checked as linear interpolation at 48 kHz and, at 44.1 kHz, against a single Flo_up_alu pass.
 * Low_tone at pitch 2 is checked as decimation and High_tone at pitch 0.5 as midpoint
 * interpolation.
 */
using System;
using System.Linq;
using Xunit;

namespace game_01.Tests {
	/// <summary>
	/// Resampling and pitch: Flo_up_sampling, Low_tone and High_tone on the four forms (ALU or
	/// SSE2, with or without FMA).
	/// </summary>
	public class ResampleTests {
		static readonly (bool simd, bool fma) [] forms = { (false, false), (false, true), (true, false), (true, true) };

		static float [] Wave (int len, double f) => Enumerable.Range (0,len).Select (i => (float)Math.Sin (i * f)).ToArray ();

		[Fact]
		public void Flo_up_sampling_48k_to_192k_gives_four_interpolated_samples_an_input_in_every_form () {
			var l = Wave (1001,0.05);
			var r = Wave (1001,0.07);
			foreach (var (simd, fma) in forms) {
				Env.Simd (simd,false,fma);
				var ol = l;
				var or = r;
				Audio.Flo_up_sampling (ref ol,ref or,192000,48000,false);
				// 1001 input samples times 4 gives 4004.
				Assert.Equal (4004,ol.Length);
				for (int i = 0; i < 1000; i++) {
					for (int k = 0; k < 4; k++) {
						// Output i * 4 + k lies k quarters of the way from l [i] to l [i + 1]; k =
						// 2 is the midpoint.
						Assert.Equal (l [i] + (l [i + 1] - l [i]) * k / 4.0,ol [i * 4 + k],1e-6);
						Assert.Equal (r [i] + (r [i + 1] - r [i]) * k / 4.0,or [i * 4 + k],1e-6);
					}
				}
				// The last sample holds.
				Assert.Equal (new [] { l [1000], l [1000], l [1000], l [1000] },ol.Skip (4000));
			}
		}

		[Fact]
		public void Flo_up_sampling_from_44_1k_joins_its_slices_as_one_pass_and_pads_with_Add_blank () {
			Env.Simd (true,false,true);
			var l = Wave (3000,0.03);
			var r = Wave (3000,0.02);
			decimal ina = 192000m / 44100;
			// One pass over all 3000 samples at a ratio of about 4.3537 is the reference the
			// sliced run must match.
			Simd1_cls.Flo_up_alu (ina,0,44100 / 192000m,Math.Floor (ina),0,3000,l,r,out var one,out _);
			var ol = l;
			var or = r;
			Audio.Flo_up_sampling (ref ol,ref or,192000,44100,false);
			// 3000 * 192000 / 44100 is about 13061.2, truncated to 13061.
			Assert.Equal ((int)(3000 * ina),one.Length);
			Assert.Equal (one,ol);

			ol = l;
			Audio.Flo_up_sampling (ref ol,ref or,192000,44100,true);
			// Add_blank grows the length by its remainder, here the whole length.
			Assert.Equal (one.Length * 2,ol.Length);
			Assert.Equal (one,ol.Take (one.Length));
		}

		[Fact]
		public void Low_tone_at_pitch_2_keeps_every_other_sample_in_every_form () {
			var w = new [] { Wave (1000,0.05), Wave (1000,0.09) };
			foreach (var (simd, fma) in forms) {
				Env.Simd (simd,false,fma);
				var o = Audio.Low_tone (w,96000,2,false);
				// Pitch 2 keeps the odd-indexed samples 1, 3, ..., 999, giving 500 outputs.
				Assert.Equal (Enumerable.Range (0,500).Select (k => w [0] [2 * k + 1]),o [0]);
				Assert.Equal (Enumerable.Range (0,500).Select (k => w [1] [2 * k + 1]),o [1]);
			}
		}

		[Fact]
		public void High_tone_at_half_pitch_reads_each_half_sample_in_every_form () {
			var w = new [] { Wave (1000,0.05), Wave (1000,0.09) };
			foreach (var (simd, fma) in forms) {
				Env.Simd (simd,false,fma);
				var o = Audio.High_tone (w,2,0.5m);
				Assert.Equal (2000,o [0].Length);
				for (int c = 0; c < 2; c++) {
					for (int k = 0; k < 999; k++) {
						Assert.Equal (w [c] [k],o [c] [2 * k],1e-6);
						Assert.Equal ((w [c] [k] + w [c] [k + 1]) / 2,o [c] [1 + 2 * k],1e-6);
					}
					// The last output has no next sample to average with, so it repeats w [c]
					// [999].
					Assert.Equal (w [c] [999],o [c] [1999]);
				}
			}
		}
	}
}
