/*
 * Sets the Frm1_c SIMD flags from the processor, then opens the first capture device that Audio
 * lists and records while a message box is open. Recording stops when the box is closed.
 */
using System;
using System.Linq;
using System.Runtime.Intrinsics.X86;
using System.Windows.Forms;

namespace game_01 {
	static class Program {
		/// <summary>
		/// Live monitoring of the first capture device until the user presses OK.
		/// </summary>
		[STAThread]
		static void Main () {
			// There is one SSE2 flag for each of the xa_para slots, and every slot gets the same
			// processor answer.
			Frm1_c.SIMD_cou = Enumerable.Repeat (Sse2.IsSupported,Frm1_c.xa_para).ToArray ();
			Frm1_c.use_avx = Avx.IsSupported;
			Frm1_c.use_fma = Fma.IsSupported;
			Frm1_c.vol_master = 1;

			var dev = Audio.Dev_list_rec ();
			if (dev.Length == 0) {
				MessageBox.Show ("no capture device",Frm1_c.fullname);
				return;
			}
			// A return of -1 ends the program before any recording starts.
			if (Audio.Set_record_dev (dev [0] [1],false,false,Frm1_c.bit,Frm1_c.hz) == -1) { return; }

			Audio.Start_record ();
			// MessageBox.Show blocks until the box is closed, so recording runs until then.
			MessageBox.Show (dev [0] [0] + "\r\nOK: stop",Frm1_c.fullname);
			Audio.End_record ();
		}
	}
}
