/*
 * Captures audio from a WASAPI input device and hands it in chunks to a player object. It also
 * holds shared helpers for pitch resampling, gap filling, task splitting and small file reads and
 * writes. Set_record_dev must run first: it picks a supported bit depth, sets up the capture and
 * the Xa2_mus instance, and hooks the capture events. Start_record then starts capture plus a
 * background Rec_ply task, and End_record waits for that task and tears everything down. Captured
 * bytes gather in stock_wav and move as whole arrays into wave_rec under wave_lock, the same lock
 * Rec_ply receives. The resampling methods split the sample range with Tsk_init_ary, run every
 * slice but the first on the thread pool and the first on the caller, wait with Tsk_end_ary, then
 * join the slices in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using game_01;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using static game_01.Frm1_c;
using static game_01.Simd1_cls;
#pragma warning disable 1591

namespace game_01 {
	class Audio {

		/// <summary>
		/// Queue of finished capture chunks, guarded by wave_lock; Set_record_dev adds a null first
		/// entry, and WaveInOnDataAvailable ignores new data once the queue holds more than 10
		/// entries.
		/// </summary>
		public static readonly List<byte[]> wave_rec = new List<byte[]> {  };
		/// <summary>
		/// Bytes collected since the last chunk was queued; cleared whenever a chunk moves to
		/// wave_rec and again in End_record.
		/// </summary>
		public static readonly List<byte> stock_wav = new List<byte> { };

		/// <summary>
		/// Passed to Rec_ply by Cache_record; the capture callback takes its write lock around
		/// every wave_rec access.
		/// </summary>
		public static ReaderWriterLockSlim wave_lock = new ReaderWriterLockSlim ();

		private static WasapiCapture wasapi_rec;
		private static Xa2_mus _xa;
		/// <summary>
		/// Sample rate of the capture format, set by Set_record_dev and passed to Rec_ply.
		/// </summary>
		public static int rec_hz;

		/// <summary>
		/// 確認用
		/// </summary>
		private static Task<int> back_ply;

		#region 低音修正


		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static float [][] Low_tone (float [][] wave, int hz, decimal pit, bool swi) {
			// Target rate for the resampler is hz divided by pit, e.g. hz 44100 and pit 0.5 give
			// 88200, so Flo_up_sampling sees a ratio of 2; a pit of zero throws
			// DivideByZeroException.
			var wa = hz * (decimal.One / pit);
			var ary_l = wave[0];
			var ary_r = wave[1];

			Flo_up_sampling (ref ary_l, ref ary_r, wa, hz, swi);
			return new float [2] [] { ary_l, ary_r };
		}
		#endregion

		#region 高音修正

		/// <summary>
		/// Only the left channel's length sizes the slices; each slice runs the High_tone_proc
		/// variant picked by its simd flag and use_fma, and the results are joined in slice order.
		/// </summary>
		public static float[][] High_tone (float[][] wave, int hz, decimal pit) {
			var siz = wave[0].Length;
			var pitch = decimal.One / pit;

			Tsk_init_ary (out var simd, out var tsk, out var str, xa_para, siz);
			// Slice 0 runs on this thread, so only tsk - 1 tasks exist; with an empty input tsk is
			// 1 and no task starts.
			var tsk_ary = new Task [tsk - 1];
			var ok_l = new float [tsk] [];
			var ok_r = new float [tsk] [];

			for (int i = 1;i < tsk ;i++) {
				var s = str [i];
				var e = str [i + 1];
				// Copies the loop index so each lambda writes its own result slot instead of the
				// shared loop variable.
				var id = i;
				var swi = simd [i];
				tsk_ary [i-1] = Task.Run (() => {
					float [] n = null;
					float [] n2 = null;

					if (!swi) {
						//非SIMD
						if (use_fma) {
							High_tone_proc_alu_fma (s,e,pitch,wave,out n,out n2);
						} else {
						    High_tone_proc_alu (s,e,pitch,wave,out n,out n2);
						}
					} else {
						//SIMD
						if (use_fma) {
							High_tone_proc_sse2_fma (s,e,pitch,wave,out n,out n2);
						} else {
						    High_tone_proc_sse2_only (s,e,pitch,wave,out n,out n2);
						}
					}

					ok_l [id] = n;
					ok_r [id] = n2;
				});
			}

			//自分自身の行程だけ実行する
			var s2 = str [0];
			var e2 = str [1];

			float [] n1 = null;
			float [] n1_2 = null;

			if (!simd [0]) {
				//非SIMD
				if (use_fma) {
					High_tone_proc_alu_fma (s2,e2,pitch,wave,out n1,out n1_2);
				} else {
					High_tone_proc_alu (s2,e2,pitch,wave,out n1,out n1_2);
				}
			} else {
				//SIMD
				if (use_fma) {
					High_tone_proc_sse2_fma (s2,e2,pitch,wave,out n1,out n1_2);
				} else {
				    High_tone_proc_sse2_only (s2,e2,pitch,wave,out n1,out n1_2);
				}
			}

			ok_l [0] = n1;
			ok_r [0] = n1_2;
			//ここまで


			//出来た分を一つに纏める
			var lin = Array.Empty<float> ();
			var rin = Array.Empty<float> ();

			//行程が完了するまで待機
			Tsk_end_ary (ref tsk_ary);

			//纏める
			for (int i = 0;i < ok_r.Length ;i++) {
				// Appends slice i after the earlier ones, so the output keeps input order; every
				// slot was filled before Tsk_end_ary returned.
				Array.Resize (ref lin,lin.Length + ok_l [i].Length);
				Array.Copy (ok_l [i],0,lin,lin.Length - ok_l [i].Length,ok_l [i].Length);
				Array.Resize (ref rin,rin.Length + ok_r [i].Length);
				Array.Copy (ok_r [i],0,rin,rin.Length - ok_r [i].Length,ok_r [i].Length);
			}

			return new float [2] [] { lin, rin };
		}

		#endregion


		#region 録音
		public static bool IsRecording { get; private set; }

		/// <summary>
		/// Returns one {friendly name, endpoint ID} pair per active capture endpoint; the ID is
		/// what Set_record_dev takes.
		/// </summary>
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static string [][] Dev_list_rec () {
			var devs = new List<string[]> { };
			var mmd_rec = new MMDeviceEnumerator ();
			var rec_dev = mmd_rec.EnumerateAudioEndPoints (DataFlow.Capture,DeviceState.Active);

			foreach (var v in rec_dev) {
				devs.Add (new string [2] { v.FriendlyName,v.ID });
			}

			mmd_rec.Dispose ();
			return devs.ToArray ();
		}

		/// <summary>
		/// Works only after a successful Set_record_dev and before End_record, which sets _xa to
		/// null.
		/// </summary>
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static void Rec_xa_vol (float fro) {
			_xa.Total_volume (fro);
		}


		/// <summary>
		/// Steps a bit depth down 32, 24, 16, 0; any other value is left unchanged.
		/// </summary>
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		private static void Bit_sel (ref int bit) {
			switch (bit) {
				case 24:
					bit = 16;
					break;
				case 16:
					bit = 0;
					break;
				case 32:
					bit = 24;
					break;
			}
		}

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		private static void Sam_sel (ref int sam) {
			switch (sam) {
				case 96000:
					sam = 48000;
					break;
				case 48000:
					sam = 44100;
					break;
				case 192000:
					sam = 96000;
					break;
				default:
					sam = 0;
					break;
			}
		}

		/// <summary>
		/// Tries the shared-mode stereo format at hz and bit, stepping bit down through Bit_sel
		/// until one is supported (true, bit holds it) or bit reaches 0 (false); from 32 it tries
		/// float 32, then 24, then 16.
		/// </summary>
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		private static bool Wave_ck_set (int hz, ref int bit, MMDevice dev) {
			do {
				var wav = Set_naudio_bit (hz,bit,2);
				if (dev.AudioClient.IsFormatSupported (AudioClientShareMode.Shared,wav)) {
					return true;
				}
				Bit_sel (ref bit);
			} while (bit != 0);
			return false;
		}

		/// <summary>
		/// Returns 0 on success, or -1 after a message box and disposal of what it created. A
		/// nonzero hz only selects Frm1_c.hz; its own value is not used.
		/// </summary>
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static int Set_record_dev (string id,bool ch5,bool sur,int bit,int hz) {
			var com_enu = new MMDeviceEnumerator ();
			var devi_rec = com_enu.GetDevice (id);
			devi_rec.AudioEndpointVolume.Mute = false;

			wasapi_rec = new WasapiCapture (devi_rec);
			_xa = new Xa2_mus { mil_sec = 0,rb_5ch = ch5,rb_sur = sur };

			//周波数の設定
			if (hz == 0) {
				hz = wasapi_rec.WaveFormat.SampleRate;
			} else {
				hz = Frm1_c.hz;
			}
			
			//bit数の設定
			var nf = Set_naudio_bit (wasapi_rec.WaveFormat.SampleRate,bit,2);
			// Only the bit depth is negotiated; the capture keeps the device's own sample rate
			// throughout.
			if (!devi_rec.AudioClient.IsFormatSupported (AudioClientShareMode.Shared,nf)) {
				//指定したビットが対応していない場合は、デフォルトビットと高いビットを探り当てる

				//最大のビットで試す
				var ok = 32;
				if (!Wave_ck_set (wasapi_rec.WaveFormat.SampleRate,ref ok,devi_rec)) {
					MessageBox.Show ("mixer error");
					_xa.Dispose ();
					wasapi_rec.Dispose ();
					devi_rec.Dispose ();
					com_enu.Dispose ();
					return -1;
				}
				nf = Set_naudio_bit (wasapi_rec.WaveFormat.SampleRate,ok,2);
			}
			wasapi_rec.WaveFormat = nf;

			//周波数がDAより高いならDAの周波数で統一する
			if (nf.SampleRate > hz) {
				// With a device rate of 48000 and Frm1_c.hz 44100, hz is raised to 48000; with
				// Frm1_c.hz 96000 it stays 96000.
				hz = nf.SampleRate;
			}


			if (!_xa.Init (_ch,hz)) {
				MessageBox.Show ("error start");
				_xa.Dispose ();
				wasapi_rec.Dispose ();
				devi_rec.Dispose ();
				com_enu.Dispose ();
				return -1;
			}

			//録音用
			rec_hz = wasapi_rec.WaveFormat.SampleRate;
			_xa.Step1 (null,true,vol_master,_ch,hz,(byte)wasapi_rec.WaveFormat.BitsPerSample);

			New_pcm.wait_save_a = null;
			// The null entry counts toward the limit of 10 checked in WaveInOnDataAvailable.
			wave_rec.Add (null);
			wasapi_rec.DataAvailable += WaveInOnDataAvailable;
			wasapi_rec.RecordingStopped += WaveInOnRecordingStopped;

			devi_rec.Dispose ();
			com_enu.Dispose ();
			return 0;
		}


		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		private static void Cache_record () {
			// End_record polls this task and disposes _xa only after it completes.
			back_ply = Task.Run (() => {
				_xa.Rec_ply (ref wave_lock,rec_hz);
				return 1;
			});
		}

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static void Start_record () {
			GC.Collect ();

			wasapi_rec.StartRecording ();
			IsRecording = true;

			Cache_record ();
		}

		/// <summary>
		/// A call while not recording returns at once, so a second call does nothing.
		/// </summary>
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static void End_record () {
			if (!IsRecording) { return; }
			IsRecording = false;
			wasapi_rec.StopRecording ();

			if (back_ply != null) {
				// Polls every millisecond while Application.DoEvents keeps the window message loop
				// running, blocking the caller until Rec_ply returns.
				while (true) {
					if (back_ply.IsCompleted) {
						back_ply.Dispose ();
						back_ply = null;
						break;
					} else {
						Application.DoEvents ();
						Thread.Sleep (1);
					}
				}
			}

			// Runs only after the background task has ended, so the buffers and _xa are not torn
			// down under it.
			wave_rec.Clear ();
			stock_wav.Clear ();
			_xa.Dispose ();
			_xa = null;

			GC.Collect ();
		}

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		private static void WaveInOnRecordingStopped (object sender,StoppedEventArgs e) {
			// Unhooks both handlers and disposes the capture, so Set_record_dev must run again
			// before the next recording.
			wasapi_rec.DataAvailable -= WaveInOnDataAvailable;
			wasapi_rec.RecordingStopped -= WaveInOnRecordingStopped;
			wasapi_rec?.Dispose ();
		}

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		private static void WaveInOnDataAvailable (object sender,WaveInEventArgs e) {
			wave_lock.EnterWriteLock();
			// Checks the queue length under the lock; above 10 entries this whole buffer is
			// dropped.
			var ck = wave_rec.Count;
			wave_lock.ExitWriteLock();
			if (ck > 10) { return; }

			using (var memoryStream = new MemoryStream (e.Buffer)) {
				// Copies only BytesRecorded bytes; the rest of e.Buffer is not data from this
				// callback.
				var rec_dat = new byte [e.BytesRecorded];
				memoryStream.Read (rec_dat,0,e.BytesRecorded);

				//とりあえず全部貯める
				stock_wav.AddRange (rec_dat);

				//ここでは１個のWavを作る

				wave_lock.EnterWriteLock();
				//一定量まで来たら貯めて最初から収集しなおし
				if (stock_wav.Count >= Xa2_mus.Xa_sam () * (_xa.Xa_bit () >> 2) * effe_buf) {
					wave_rec.Add (stock_wav.ToArray ());
					stock_wav.Clear ();
				}
				wave_lock.ExitWriteLock();
			}
		}
		#endregion


		#region TXT読み書き

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static string [] Read_txt (string path) {
			try {
				// Any read failure, such as a missing file, yields null instead of an exception.
				return File.ReadAllLines (path,Encoding.UTF8);
			} catch (Exception) {

				return null;
			}
		}

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static void Write_txt (string path, string [] dat) {
			//変更が無いならスルー
			if (File.Exists (path)) {
				// Skips the write when the file already holds the same lines in the same order; a
				// failed read or a different line count falls through to the write.
				var com = Read_txt (path);

				if (com != null && com.Length == dat.Length) {
					//一緒かどうか確かめる
					var tex = true;
					for (int i = 0;i < com.Length; i++) {
						if (com [i] != dat [i]) {
							tex = false;
							break;
						}
					}

					if (tex) { return; }
				}
			}

			//変更点あるなら上書き保存する
			File.WriteAllLines (path,dat,Encoding.UTF8);
		}

		/// <summary>
		/// Returns the bytes after a fixed 44-byte header. Any failure, including a file shorter
		/// than 44 bytes, ends the read and returns what was collected so far, possibly an empty
		/// array.
		/// </summary>
		public static byte [] Binary_read (string fil_n) {
			var dat = new List<byte> { };
			try {
				using (var fs = new FileStream (fil_n, FileMode.Open, FileAccess.Read)) {
					var len = (int)fs.Length;
					using (var br = new BinaryReader (fs)) {
						//ヘッダーは無視 読み込み始めからカウント
						for (int i = 0; i < 44; i++) {
							br.ReadByte ();
						}

						//--
						for (int i = 44;i < len;i++) {
							dat.Add (br.ReadByte ());
						}
					}
				}
			} catch (Exception) {
			}
			return dat.ToArray ();
		}

		/// <summary>
		/// テキストを開く、見つからなければnullではなくbadを返す
		/// </summary>
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static string [] F_Read (string filen) {
			// On failure the lines read so far are discarded, so the result is exactly one entry.
			var ret = "";
			var com = new List<string> { };

			try {
				using (var sr = new StreamReader (filen,Encoding.UTF8)) {
					//--- データ取出
					while ((ret = sr.ReadLine ()) != null) {
						//--- データチェック
						if (ret == "" || ret == "\r\n") {
							continue;
						}
						com.Add (ret);
					}
				}
			} catch (Exception) {
				com.Clear ();
				com.Add ("bad");
			}

			return com.ToArray ();
		}

		#endregion

		#region ファイル指定

		/// <summary>
		/// テキストファイル参照ダイアログ
		/// </summary>
		/// <param name="path">最初に開かれるパス</param>
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static string File_select (string path) {
			// FilterIndex is 1-based, so 2 preselects the all-files filter.
			var ofd = new OpenFileDialog {
				InitialDirectory = path,
				Filter = "TXTファイル(*.txt)|*.txt|すべてのファイル(*.*)|*.*",
				FilterIndex = 2,
				Title = "開くファイルを選択してください",
				RestoreDirectory = true,
			};

			// Returns the chosen path, or null when the dialog is cancelled; the dialog is
			// disposed on both paths.
			if (ofd.ShowDialog () == DialogResult.OK) {
				var fil_n = ofd.FileName;
				ofd.Dispose ();
				return fil_n;
			} else {
				ofd.Dispose ();
				return null;
			}
		}

		#endregion

		#region よく使用するサブルーチン

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static WaveFormat Set_naudio_bit (int hz,int bit,int ch) {
			// 32 bits means IEEE float; other depths build an integer PCM format.
			if (bit == 32) {
				return WaveFormat.CreateIeeeFloatWaveFormat (hz,ch);
			} else {
				return new WaveFormat (hz,bit,ch);
			}
		}


		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static void Add_blank (ref float [] dat,int hz) {
			// Appends as many zeros as the remainder: 100 samples with hz 30 give ko 10 and a new
			// length of 110; an exact multiple is left alone.
			var ko = dat.Length % hz;
			if (ko != 0) {
				Array.Resize (ref dat,dat.Length + ko);
			}
		}

		/// <summary>
		/// ina is the ratio sample / hz, ina_1 its integer part and rev its inverse; both channels
		/// are resampled in slices, and when swi is set each result is padded by Add_blank with
		/// sample as the period.
		/// </summary>
		public static void Flo_up_sampling (ref float [] dat_l, ref float [] dat_r, decimal sample, int hz, bool swi) {
			var ol_l = Array.Empty<float> ();
			var ol_r = Array.Empty<float> ();

			var ina = (sample / hz);
			var ina_1 = Math.Floor (ina);
			var rev = hz / sample;

			var da_l = dat_l;
			var da_r = dat_r;

			Tsk_init_ary (out var simd,out var tsk,out var str,xa_para,dat_l.Length);
			var tasks = new Task[tsk - 1];
			var ary_l = new float [tsk] [];
			var ary_r = new float [tsk] [];

			for (int i = 1; i < tsk; i++) {
				var s = str [i];
				var e = str [i + 1];

				var id = i;
				var swi2 = simd [i];

				tasks [i - 1] = Task.Run (() => {
					//↓ここから ----------

					var ina2 = (ina - ina_1) * s;
					// Keeps only the fractional part, the phase at which this slice starts.
					ina2 -= (int)ina2;

					//計測値
					float [] n = null;
					float [] n2 = null;

					if (!swi2) {
						//非SIMD処理
						if (use_fma) {
							Flo_up_alu_fma (ina,ina2,rev,ina_1,s,e,da_l,da_r,out n,out n2);
						} else {
							Flo_up_alu (ina,ina2,rev,ina_1,s,e,da_l,da_r,out n,out n2);

						}

					} else {
						if (use_fma) {
							Flo_up_sse2_fma (ina,ina2,rev,ina_1,s,e,da_l,da_r,out n,out n2);

						} else {
							Flo_up_sse2_only (ina,ina2,rev,ina_1,s,e,da_l,da_r,out n,out n2);
						}
					}
					ary_l [id] = n;
					ary_r [id] = n2;

					//↑ここまで ----------
				});
			}

			//Arrayの０は自分自身が行う
			var s2 = str [0];
			var e2 = str [1];
			// E.g. sample 66150 and hz 44100 give ina 1.5 and ina_1 1; a slice starting at s 3
			// gets 1.5, phase 0.5, and one starting at 4 gets phase 0.
			var ina3 = (ina - ina_1) * s2;
			ina3 -= (int)ina3;

			float [] n1 = null;
			float [] n1_2 = null;

			if (!simd [0]) {
				//非SIMD
				if (use_fma) {
					Flo_up_alu_fma (ina,ina3,rev,ina_1,s2,e2,da_l,da_r,out n1,out n1_2);
				} else {
					Flo_up_alu (ina,ina3,rev,ina_1,s2,e2,da_l,da_r,out n1,out n1_2);
				}

			} else {
				//SIMD
				if (use_fma) {
					Flo_up_sse2_fma (ina,ina3,rev,ina_1,s2,e2,da_l,da_r,out n1,out n1_2);
				} else {
					Flo_up_sse2_only (ina,ina3,rev,ina_1,s2,e2,da_l,da_r,out n1,out n1_2);
				}
			}

			ary_l [0] = n1;
			ary_r [0] = n1_2;
			////ここまで

			//終わるまで待機
			Tsk_end_ary (ref tasks);

			//配列内のパーツを一つに纏める
			for (int i = 0;i < ary_l.Length; i++) {
				Array.Resize (ref ol_l,ol_l.Length + ary_l [i].Length);
				Array.Resize (ref ol_r,ol_r.Length + ary_r [i].Length);

				Array.Copy (ary_l [i],0,ol_l,ol_l.Length - ary_l [i].Length,ary_l [i].Length);
				Array.Copy (ary_r [i],0,ol_r,ol_r.Length - ary_r [i].Length,ary_r [i].Length);
			}

			dat_l = ol_l;
			dat_r = ol_r;
			if (swi == false) { return; }
			Add_blank (ref dat_l,(int)sample);
			Add_blank (ref dat_r,(int)sample);
		}

		#endregion


		#region 補正

		//欠損値の移動平均スレッド
		public static void Hokan (ref float [] mus_l,ref float [] mus_r,int ma_p,float [] [] ind,double [] _lep) {
			// Replaces each float.MinValue sample after index 0 with Old_ma's result, in place;
			// the left channel runs on a task while the right runs here. The k-th filled sample of
			// a channel uses ind[channel][k] and _lep[k], so each needs as many entries as that
			// channel has marked samples, and filled values become history for later gaps.
			var mus_l2 = mus_l;
			var mus_r2 = mus_r;

			var tsk1 = Task.Run (() => {
				//左--
				var ma_p2 = 0;
				for (int i = 1; i < mus_l2.Length; i++) {
					if (mus_l2 [i] == float.MinValue) {
						mus_l2 [i] = Old_ma (mus_l2,i,ma_p,ind [0] [ma_p2],_lep [ma_p2]);
						ma_p2++;

					}
				}
				return;
				//--
			});

			//右--
			var ma_p3 = 0;
			for (int i = 1; i < mus_r2.Length; i++) {
				if (mus_r2 [i] == float.MinValue) {
					mus_r2 [i] = Old_ma (mus_r2,i,ma_p,ind [1] [ma_p3],_lep [ma_p3]);
					ma_p3++;
				}
			}//--
			// The left arrays are written back only after its task has finished.
			Tsk_end2 (ref tsk1);

			mus_l = mus_l2;
			mus_r = mus_r2;
		}

		//1Dの移動平均を計算
		private static float Old_ma (float [] ary, int st_i, int ma_p, float ind_num, double _lep) {
			// Averages the ma_p - 1 samples before st_i with ind_num, dividing by ma_p, then
			// passes that average and the sample just before st_i to Leap_single. ma_p must be at
			// least 2, or the window has no last element.
			double bef = 0;
			var re_ct = st_i - (ma_p - 1);

			if (re_ct < 0) {
				// Too little history: with st_i 2 and ma_p 5, re_ct is -2, so ary[0] is added
				// twice for the missing samples, then ary[0] and ary[1], and ary[1] goes to
				// Leap_single.
				if (st_i <= 0) {
					// At index 0 there is no earlier sample, so ary[0] is returned, or 0 if it is
					// still marked.
					if (ary [0] != float.MinValue) {
						return ary [0];
					} else {
						return 0;
					}
				}
				//この配列数だと、ma_pまで足りない
				for (int i = re_ct;i < 0;i++) {
					bef += ary [0];
				}
				var cop = new Span<float> (ary).Slice (0,re_ct + (ma_p - 1));

				for (int i = 0;i < cop.Length;i++) {
					bef += cop [i];
				}
				var ck = cop.Length - 1;
				var delay = (bef + ind_num) / ma_p;
				return Leap_single (cop [ck],delay,_lep);

			} else {
				// E.g. st_i 10 and ma_p 4 give re_ct 7 and the window ary[7..9].
				var one = new Span<float> (ary).Slice (re_ct,ma_p - 1);
				for (int i = 0;i < one.Length;i++) {
					bef += one [i];
				}
				var ck = one.Length - 1;
				var delay = (bef + ind_num) / ma_p;
				return Leap_single (one [ck],delay,_lep);
			}
		}

		/// <summary>
		/// Waits for every task, retrying the same index after a 1 ms sleep (i-- undoes the loop's
		/// i++), and disposes each task once it has completed.
		/// </summary>
		public static void Tsk_end_ary (ref Task [] tsk) {
			while (true) {
				for (int i = 0;i < tsk.Length; i++) {
					if (!tsk [i].IsCompleted) {
						i--;
						Thread.Sleep (1);
						continue;
					} else {
						tsk [i].Dispose ();
					}
				}

				break;
			}
		}
		/// <summary>
		/// Fills start with tsk + 1 boundaries from 0 to max_ind, using at most parallel_max slices
		/// and never more slices than items; max_ind 10 and parallel_max 4 give {0, 2, 5, 7, 10}.
		/// With min_ind above 1 the step uses integer division and is rounded down to a multiple of
		/// min_ind, and the last slice takes the rest: 600, 7 and 6 give a step of 84 and a last
		/// slice from 504 to 600.
		/// </summary>
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static void Tsk_init_ary (out bool [] simd,out int tsk,out int [] start,int parallel_max,int max_ind, int min_ind = 1) {
			simd = SIMD_cou;

			if (max_ind == 0) {
				tsk = 1;
				start = new int [2];
				return;
			}

			if (max_ind < parallel_max) {
				parallel_max = max_ind;
			}

			// start[0] is never assigned and relies on the buffer starting at zero.
			Span<int> span = stackalloc int [parallel_max + 1];
			double star;
			if (min_ind > 1) {
				star = max_ind / parallel_max/min_ind * min_ind;
			} else {
				star = (double)max_ind / parallel_max;
			}

			for (int i = 1; i < parallel_max; i++) {
				span [i] = (int)(star * i);
			}

			span [tsk = parallel_max] = max_ind;
			start = span.ToArray ();
		}

		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static void Tsk_end (ref Task tsk) {
			while (true) {
				if (!tsk.IsCompleted) {
					Thread.Sleep (1);
				} else {
					return;
				}
			}
		}

		/// <summary>
		/// Same wait as Tsk_end, but also disposes the task once it has finished.
		/// </summary>
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static void Tsk_end2 (ref Task tsk) {
			while (true) {
				if (!tsk.IsCompleted) {
					Thread.Sleep (1);
				} else {
					tsk.Dispose ();
					return;
				}
			}
		}

		#endregion
	}
}
