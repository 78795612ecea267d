/*
 * Starts a 10 ms periodic MmTimer with user value 7, counts callback calls, and checks that
 * Ex_timer_end stops them and clears buf, then repeats in one-shot mode.
 */
using System.Threading;
using Xunit;

namespace game_01.Tests {
	/// <summary>
	/// MmTimer through the winmm stand-in.
	/// </summary>
	public class TimerTests {
		[Fact]
		public void Ex_timer_start_calls_back_periodically_or_once_and_Ex_timer_end_stops_it () {
			var t = new MmTimer ();
			var t0 = MmTimer.timeGetTime ();
			var cou = 0;
			var first = -1;
			DgMmTimerCallback buf = null;
			// Interlocked is used because calls can come from the timer thread.
			DgMmTimerCallback cb = (id, msg, user, d1, d2) => {
				if (Interlocked.Increment (ref cou) == 1) { first = id; }
			};

			var tid = t.Ex_timer_start (TimerFlag.Periodic,ref buf,cb,10,7);
			Assert.NotEqual (0,tid);
			// The first call comes from Ex_timer_start itself, with track.
			Assert.Equal (7,first);
			Thread.Sleep (300);
			t.Ex_timer_end (ref buf,tid,0);
			Assert.Null (buf);
			var done = cou;
			// 300 ms at 10 ms is about 30 calls; the range allows for scheduling jitter.
			Assert.InRange (done,15,35);
			Thread.Sleep (100);
			Assert.Equal (done,cou);
			Assert.InRange (MmTimer.timeGetTime () - t0,390u,2000u);

			cou = 0;
			tid = t.Ex_timer_start (TimerFlag.OneShot,ref buf,cb,10,7);
			Thread.Sleep (200);
			t.Ex_timer_end (ref buf,tid,0);
			// One call comes from Ex_timer_start itself and one from the single timer firing.
			Assert.Equal (2,cou);
		}
	}
}
