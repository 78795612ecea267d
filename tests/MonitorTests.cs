using System;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using Xunit;

namespace game_01.Tests {
	/// <summary>
	/// Live monitoring: the CAPTURE_WAV tone through Set_record_dev, Start_record and
	/// End_record into the PLAYBACK_WAV file, as Program.Main joins them.
	/// </summary>
	public class MonitorTests {
		// Front left of the monitored output after ms of monitoring, at master volume 1 until
		// half_ms, then at half_vol.
		static float [] Monitor (string tone, int ask_bit, int ms, int half_ms, float half_vol, out WaveFormat fmt) {
			Env.Simd (true,true,true);
			Frm1_c.vol_master = 1;
			var outp = Env.Tmp ("out.wav");
			Environment.SetEnvironmentVariable ("CAPTURE_WAV",tone);
			Environment.SetEnvironmentVariable ("PLAYBACK_WAV",outp);

			var dev = Audio.Dev_list_rec ();
			Assert.Single (dev);
			Assert.Equal (0,Audio.Set_record_dev (dev [0] [1],false,false,ask_bit,Frm1_c.hz));
			Audio.Start_record ();
			Thread.Sleep (half_ms);
			Audio.Rec_xa_vol (half_vol);
			Thread.Sleep (ms - half_ms);
			Audio.End_record ();

			using (var r = new WaveFileReader (outp)) {
				fmt = r.WaveFormat;
				var fl = new float [r.SampleCount];
				for (int i = 0; i < fl.Length; i++) {
					fl [i] = r.ReadNextSampleFrame () [0];
				}
				return fl;
			}
		}

		static double Peak (float [] s, double from, double to) =>
			s.Skip ((int)(from * 192000)).Take ((int)((to - from) * 192000)).Max (v => Math.Abs (v));

		static int Crossings (float [] s, double from, double to) {
			var cou = 0;
			for (int i = (int)(from * 192000) + 1; i < to * 192000; i++) {
				if ((s [i - 1] < 0) != (s [i] < 0)) { cou++; }
			}
			return cou;
		}

		[Fact]
		public void Monitoring_plays_the_tone_on_six_channels_at_192k_and_follows_the_volume () {
			var fl = Monitor (Env.Tone ("tone16.wav",48000,16,1000,0.5,4),16,2400,1200,0.5f,out var fmt);

			Assert.Equal (6,fmt.Channels);
			Assert.Equal (192000,fmt.SampleRate);
			Assert.True (fl.Length > 192000 * 1.5,"output length " + fl.Length);
			// 1 kHz: 2000 sign changes a second.
			Assert.InRange (Crossings (fl,0.2,0.6),780,820);
			// Tone 0.5 times Frm1_c.left 0.5, then the master volume halves it.
			Assert.InRange (Peak (fl,0.2,0.6),0.24,0.26);
			var end = fl.Length / 192000.0;
			Assert.InRange (Peak (fl,end - 0.3,end),0.12,0.13);
		}

		[Fact]
		public void A_24_bit_device_asked_for_16_bits_opens_at_24 () {
			var fl = Monitor (Env.Tone ("tone24.wav",48000,24,1000,0.5,2),16,700,700,1,out _);

			Assert.InRange (Crossings (fl,0.1,0.3),390,410);
			Assert.InRange (Peak (fl,0.1,0.3),0.24,0.26);
		}
	}
}
