using System;
using System.IO;
using System.Linq;
using NAudio.Wave;
using Xunit;

// The program's settings are static (Frm1_c, New_pcm), so the tests run one at a time.
[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace game_01.Tests {
	static class Env {
		/// <summary>
		/// The SIMD settings that Program.Main sets from the processor: every slot SIMD or none,
		/// AVX and FMA.
		/// </summary>
		public static void Simd (bool simd, bool avx, bool fma) {
			Frm1_c.SIMD_cou = Enumerable.Repeat (simd,Frm1_c.xa_para).ToArray ();
			Frm1_c.use_avx = avx;
			Frm1_c.use_fma = fma;
		}

		public static string Tmp (string name) => Path.Combine (Path.GetTempPath (),"game_01_" + name);

		/// <summary>
		/// A stereo sine of amplitude amp in a WAV file (16 or 24-bit PCM).
		/// </summary>
		public static string Tone (string name, int hz, int bit, double freq, double amp, double secs) {
			var path = Tmp (name);
			using (var w = new WaveFileWriter (path,new WaveFormat (hz,bit,2))) {
				for (int i = 0; i < hz * secs; i++) {
					var v = (float)(amp * Math.Sin (2 * Math.PI * freq * i / hz));
					w.WriteSample (v);
					w.WriteSample (v);
				}
			}
			return path;
		}
	}
}
