/*
 * Xunit facts that pin worked numbers for the helpers of Audio, A_bit24, A_bit32, Int24, New_pcm
 * and ObjectExtension. They cover gap filling in Hokan, 24-bit scaling by 8388607 and Int24
 * wrapping, and text and wave file reading. They also cover temp file naming and clean-up, and how
 * deep copies treat null rows. Files are written under the temp folder through Env.Tmp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Intrinsics;
using System.Runtime.Serialization;
using Xunit;

namespace game_01.Tests {
	/// <summary>
	/// The helpers: gap filling, 24/32-bit packing, text and wave files, temp files and
	/// deep copies.
	/// </summary>
	public class HelperTests {
		[Fact]
		public void Hokan_fills_each_gap_from_the_mean_before_it_then_leaps () {
			// float.MinValue marks a gap, and the gaps in l and r fall at different indices.
			var gap = float.MinValue;
			var l = new [] { 1f, gap, 3f, 4f, 5f, gap };
			var r = new [] { 2f, 2f, 2f, 2f, gap, 8f };
			var ind = new [] { new [] { 4f, 9f }, new [] { 5f } };
			// On each side the first gap is leaped by 0.5 and the second by 0.25, as the asserts
			// show.
			Audio.Hokan (ref l,ref r,3,ind,new [] { 0.5, 0.25 });
			// Before index 2 ary[0] stands in: (1 + 1 + 4) / 3 = 2, leaped from 1 by 0.5.
			Assert.Equal (1.5f,l [1]);
			// (4 + 5 + 9) / 3 = 6, leaped from 5 by 0.25.
			Assert.Equal (5.25f,l [5]);
			// (2 + 2 + 5) / 3 = 3, leaped from 2 by 0.5.
			Assert.Equal (2.5f,r [4]);
		}

		[Fact]
		public void Ret_24bit_and_Ret_32bit_pack_stereo_alike_serially_and_in_parallel () {
			// Forces the non-SIMD path in every slot, so the bytes do not depend on the processor.
			Env.Simd (false,false,false);
			var l = Enumerable.Range (0,999).Select (i => (float)Math.Sin (i * 0.1)).ToArray ();
			var r = l.Select (v => -v / 2).ToArray ();
			var b24 = A_bit24.Ret_24bit (l,r,1,3);
			Assert.Equal (b24,A_bit24.Ret_24bit (l,r,4,0));
			var b32 = A_bit32.Ret_32bit (l,r,1,3);
			Assert.Equal (b32,A_bit32.Ret_32bit (l,r,4,0));
			for (int i = 0; i < l.Length; i++) {
				// A 24-bit frame is 6 bytes, left then right. For example, l = 0.5 gives (int)(0.5
				// * 8388607) = 4194303.
				Assert.Equal ((int)((double)l [i] * 8388607),new Int24 (A_bit24.Get_24int (b24,i * 6)).Value);
				Assert.Equal ((int)((double)r [i] * 8388607),new Int24 (A_bit24.Get_24int (b24,i * 6 + 3)).Value);
				// A 32-bit frame is 8 bytes, and the right float at offset 4 must match exactly.
				Assert.Equal (r [i],BitConverter.ToSingle (b32,i * 8 + 4));
			}
		}

		[Fact]
		public void Int24_sign_extends_and_wraps () {
			// 0x80 in the high byte is the sign bit, so the value is the minimum, -8388608.
			Assert.Equal (-8388608,new Int24 ((0, 0, 0x80)).Value);
			Assert.Equal (8388607,new Int24 (Int24.MaxValue).Value);
			Assert.Equal (-8388608,new Int24 (Int24.MaxValue + 1).Value);
			// -1 / 8388607 scales to -1, whose 24-bit form is all ones.
			Assert.Equal (new byte [] { 0xff, 0xff, 0xff },A_bit24.Nor_Dob_to_Value24 (-1.0 / 8388607));
		}

		[Fact]
		public void Text_files_round_trip_skip_blank_lines_and_say_bad_when_missing () {
			var path = Env.Tmp ("list.txt");
			Audio.Write_txt (path,new [] { "a", "", "b" });
			Assert.Equal (new [] { "a", "", "b" },Audio.Read_txt (path));
			Assert.Equal (new [] { "a", "b" },Audio.F_Read (path));

			// Unchanged text is not written again.
			var old = new DateTime (2001,1,1);
			// An old timestamp lets the next assert detect any rewrite.
			File.SetLastWriteTime (path,old);
			Audio.Write_txt (path,new [] { "a", "", "b" });
			Assert.Equal (old,File.GetLastWriteTime (path));
			Audio.Write_txt (path,new [] { "c" });
			Assert.Equal (new [] { "c" },Audio.Read_txt (path));

			Assert.Null (Audio.Read_txt (Env.Tmp ("none.txt")));
			// A missing file gives null from Read_txt but the single line "bad" from F_Read.
			Assert.Equal (new [] { "bad" },Audio.F_Read (Env.Tmp ("none.txt")));
		}

		[Fact]
		public void Binary_read_gives_the_samples_after_the_44_byte_header () {
			var path = Env.Tmp ("bin.wav");
			var pcm = Enumerable.Range (0,400).Select (i => (byte)i).ToArray ();
			// 44 zero bytes come before 400 sample bytes, whose values wrap at 256.
			File.WriteAllBytes (path,new byte [44].Concat (pcm).ToArray ());
			Assert.Equal (pcm,Audio.Binary_read (path));
			Assert.Empty (Audio.Binary_read (Env.Tmp ("none.wav")));
		}

		[Fact]
		public void Temp_save_writes_both_sides_into_TEMP_and_CleanUp_empties_it () {
			var dir = Env.Tmp ("cwd");
			Directory.CreateDirectory (Path.Combine (dir,"TEMP","sub"));
			var cwd = Environment.CurrentDirectory;
			// Temp_save writes relative to the current directory, so the directory is switched and
			// then restored in finally.
			Environment.CurrentDirectory = dir;
			try {
				New_pcm.Temp_save (new [] { 1f, 2f },new [] { -3f },7);
			} finally {
				Environment.CurrentDirectory = cwd;
			}
			var tmp = Path.Combine (dir,"TEMP");
			// The files are named _ plus the number, then -0 for the left side and -1 for the
			// right. Each holds the raw float bytes.
			Assert.Equal (BitConverter.GetBytes (1f).Concat (BitConverter.GetBytes (2f)),File.ReadAllBytes (Path.Combine (tmp,"_7-0.tmp")));
			Assert.Equal (BitConverter.GetBytes (-3f),File.ReadAllBytes (Path.Combine (tmp,"_7-1.tmp")));

			var ro = Path.Combine (tmp,"sub","ro.tmp");
			File.WriteAllText (ro,"x");
			File.SetAttributes (ro,FileAttributes.ReadOnly);
			// CleanUp removes even a read-only file, while the sub folder itself stays.
			Assert.True (New_pcm.CleanUp (tmp));
			Assert.Empty (Directory.GetFiles (tmp,"*",SearchOption.AllDirectories));
			Assert.True (Directory.Exists (Path.Combine (tmp,"sub")));
		}

		[Fact]
		public void Deep_copies_keep_lanes_and_null_rows_and_C_DeepClone_needs_serializable () {
			// A null array passes through as null.
			var (a, b) = ObjectExtension.Deep_vec_ary1_64 (new [] { Vector256.Create (1.0,2,3,4) },null);
			Assert.Equal (new [] { 1.0, 2, 3, 4 },Enumerable.Range (0,4).Select (i => a [0].GetElement (i)));
			Assert.Null (b);

			var (a2, b2) = ObjectExtension.Deep_vec_ary2_64 (null,new [] { new [] { Vector128.Create (5.0,6) }, null });
			Assert.Null (a2);
			Assert.Equal ((5.0, 6.0),(b2 [0] [0].GetElement (0), b2 [0] [0].GetElement (1)));
			Assert.Null (b2 [1]);

			var src = new List<int []> { new [] { 1, 2 } };
			var copy = src.C_DeepClone ();
			Assert.Equal (src,copy);
			Assert.NotSame (src [0],copy [0]);
			// Vec_ary cannot be serialized, so C_DeepClone throws SerializationException.
			Assert.Throws<SerializationException> (() => new Vec_ary ().C_DeepClone ());
		}
	}
}
