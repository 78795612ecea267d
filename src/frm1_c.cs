/*
 * Turns decoded PCM blocks into multichannel output bytes, with the shared settings held in the
 * static Frm1_c class. New_pcm.Set_next converts the raw bytes to left and right float arrays and
 * may upsample them. Buf_trans then fans those two channels out to the output channel count,
 * delays some channels through Wait_add, and splits the samples into segments computed in parallel
 * by scalar, SSE2 or AVX routines into Vec_ary results. Final_pcm turns each segment into 16, 24
 * or 32-bit bytes in parallel and joins them in segment order. Wait_add keeps delay tails in
 * static state between calls, so blocks of a stream must arrive in playback order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Management;
using System.Collections.Concurrent;

using NAudio;
using NAudio.Wave;


namespace game_01
{
    /// <summary>
    /// Process-wide settings and flags read by the PCM pipeline; the audio code reads fields such
    /// as Sur_MA, delay, delay2, use_avx and xa_para at call time, so changes take effect on the
    /// next block.
    /// </summary>
    public static class Frm1_c
    {
        public const string licence = "Audio Player たいたんぱー\r\nVer 201110-Hi_1\r\nby obberel\r\n\r\n\r\nLicence(Ms-PL)\r\n\r\nNAudio\r\n-Sam Porter\r\nNAudio Vorbis\r\n-Lee Carver\r\nNAudio Wma\r\n-Sam Porter, Dana Kell\r\nhttps://github.com/naudio\r\n\r\nNVorbis\r\n-Lee Carver\r\nhttp://nvorbis.codeplex.com/\r\n\r\nSyroot.CSCore.Flac\r\n-Syroot, kestrel\r\nhttps://gitlab.com/Syroot/CSCore.Flac\r\n\r\nLicence(MIT)\r\n\r\nSharpDX\r\n-Remy Falk\r\nhttp://sharpdx.org/\r\n\r\nSystem Management\r\n-Microsoft\r\nhttps://github.com/dotnet/corefx";

        public const string title = "Audio Player たいたんぱー";
        public const string version = "Ver 201110-Hi_1";
        public const string create = "by obberel";
        /// <summary>
        /// Joins title, version and create with " /" separators; being const, it is fixed at
        /// compile time.
        /// </summary>
        public const string fullname = title + " /" + version + " /" + create;

        public static string[] files;
        public static bool lock_list = false;   //テスト用（再生中も並べ替え可能にする）
        public static float vol_master;    //総合音量（１～０）
        public static bool mus_exit = false;  //再生終了の合図
        public static bool stop_end = false;  //十分再生されたら終了の合図
        public const int mul_gc = 1;   //GC.Collect()を実行する間隔
        public static int _susumu1 = 0;
        public static float step;       //オシレータの再生間隔
        public static int nex_prv = 0;      //前、次の曲へ飛べる数
        public static Form frm2;          //LibreOffice風ダイアログ

        public static bool[] SIMD_cou;
        public static bool save_ok;
        public static int mul_vol;      //ｆｌｏａｔ音量⇔１６ｂｉｔ音量 最大８ ステップ１ ダイアログで入力（ダイアログの入力によっては、サウンドが割れるかもしれない）
        public static float cap_vol = 0f;      //相対音量 0～0.999超について音量を丸める
        public static int effect = 0;       //ラウドネス均等化 -30～30dB　30dBは±15になる
        public static bool use_avx = false;
        public static bool use_fma = false;
        public static bool use_temp = false;

        public static int test = 0;	//調整用
        public static int autostart = 0;	//0:手動 1:動作開始時 2:再生停止後
        public static int mus_sort = 0;       //0:ファイル名,1:日付,2:ランダム
        public static int mus_seed = 0;       //乱数の種
        public static byte _ch = 51;    //?.?ch
        public static int hz = 192000;
        public static byte bit = 16;
        public static int xa_para = System.Environment.ProcessorCount;
        /// <summary>
        /// Built once at type initialisation from xa_para, so assigning xa_para later does not
        /// change this MaxDegreeOfParallelism.
        /// </summary>
        public static ParallelOptions thed = new ParallelOptions() { MaxDegreeOfParallelism = xa_para };

        #region マルチチャンネル
        public static float left = 0.5f;   //ｆｌｏａｔ型　0～1 ステップ0.01 左音量（左音量-0.8 右音量0.2は同じ）
        public static float right = 0.5f;  //ｆｌｏａｔ型　0～1 ステップ0.01 右音量
        public static float center = 0.5f; //ｆｌｏａｔ型　0～1 ステップ0.01 センター音量（left、rightとの音量をそろえた方がバランス良）
        public static float sub = 0.5f;
        public static float rear_left = 0.5f;  //ｆｌｏａｔ型　0～1 ステップ0.01 左音量（後ろ側）
        public static float rear_right = 0.5f; //ｆｌｏａｔ型　0～1 ステップ0.01 右音量（後ろ側）
        #endregion

        public static float pit_freq = -6.5f;	//ピッチ操作周波数（Hz）
        public static int Sur_MA = 2;  //周囲の情報を拡張してピッチコントロールする
        public static float effe1_vol = 1.0f;

        #region 同期調整
        public static int latency = 152;		   //ハードウェアレイテンシー（ＤＳＰ >= OS） 再生の同期性が保てなくなる
        public static double effe_buf = 0.5;
        public static float delay = 20.5f; //delay_volソフトウェアレイテンシー（ＯＳ） 動画の音声ー映像差を調整出来る。
        public static float delay2 = 20f;  //操作亦は起動時、中音域抜け対策
        #endregion
    }

    /// <summary>
    /// Result of one parallel segment from Buf_trans. Calc fills exactly one of dou, v128 or v256,
    /// matching simd_type, and sets ch to that array's outer length.
    /// </summary>
    public class Vec_ary
    {
        public int simd_type = 0;
        /// <summary>
        /// Written only by the SSE2 and AVX paths through an out parameter; the scalar path leaves
        /// it at 0.
        /// </summary>
        public int cko = 0;   //割り切れない場合
        public int ch = 0;
        //素のＰＣＭ及びＳＩＭＤ演算
        public double[][] dou = null;   // no---simd  ---    0
        public Vector128<double>[][] v128 = null;  // sse2   128 2
        public Vector256<double>[][] v256 = null;  // avx 256 1
    }

    class New_pcm
    {
        /// <summary>
        /// Cached copies of the last delay and delay2 values. They start unequal to the defaults
        /// (20.5 and 20), so the first Wait_add call always builds the delay buffers.
        /// </summary>
        public static float wait_addint = 25f;  //delayをこの値以上で起動する為に
        public static float wait_addint2 = 24f;  //delay="20.5"以上で起動する為に
        public const int wait_depth = 2;
        /// <summary>
        /// Delay tails carried between blocks, indexed [pcm_num][channel]; null means Wait_add must
        /// rebuild them.
        /// </summary>
        public static float[][][] wait_save_a = null; //素のＰＣＭ演算

        /// <summary>
        /// 次のＰＣＭを作る為のコード4
        /// </summary>
        /// <param name="dat"></param>
        /// <param name="sample"></param>
        /// <param name="hz"></param>
        /// <param name="source_bit"></param>
        /// <param name="swi"></param>
        /// <returns>returns null if Playback is cancelled</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float[][] Set_next(byte[] dat, ref decimal sample, int hz, byte source_bit, bool swi)
        {
            //方法　その２ 即実行で８bit16bit24bitのいずれかから、ｆｌｏａｔ型ｌｅｆｔｒｉｇｈｔの様にする
            Bit_conv1.Flo_wav2(dat, out float[] dat_l, out float[] dat_r, source_bit);

            // Checked after the conversion and again after upsampling, so a stop request returns
            // null without finishing the block.
            if (Frm1_c.stop_end) { return null; }


            //method 1 ゼロ・ハーフ・ゼロ法
            if (sample > hz)
            {
                // The arrays are passed by ref, so the upsampler may replace them with longer
                // ones; sample itself goes in by value here.
                Audio.Flo_up_sampling(ref dat_l, ref dat_r, sample, hz, swi);
            }
            else
            {
                // Writes hz back through the ref, so afterwards the caller's sample never ends up
                // lower than hz.
                sample = hz;
            }
            if (Frm1_c.stop_end) { return null; }

            // Forces a full collection on every block before handing back the two new arrays.
            GC.Collect();
            return new float[][] { dat_l, dat_r };
        }

        /// <summary>
        /// Deletes every file under the directory tree, clearing read-only style attributes first,
        /// but leaves the directories in place. It returns false on the first exception, so some
        /// files may already be gone, and true when the path does not exist.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool CleanUp(string targetDirectoryPath)
        {
            try
            {
                if (Directory.Exists(targetDirectoryPath))
                {
                    string[] fileList = Directory.GetFiles(targetDirectoryPath);

                    foreach (string s in fileList)
                    {
                        File.SetAttributes(s, FileAttributes.Normal);
                        File.Delete(s);
                    }

                    string[] directoryList = Directory.GetDirectories(targetDirectoryPath);

                    foreach (string s in directoryList)
                    {
                        // Recurses into each subdirectory only after this level's files are
                        // removed.
                        CleanUp(s);
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Dumps one block as raw floats to TEMP\_&lt;num&gt;-0.tmp (left) and
        /// TEMP\_&lt;num&gt;-1.tmp (right) under the current directory, 4 bytes per sample in
        /// BinaryWriter's little-endian format, overwriting any existing file.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Temp_save(float[] dat_l, float[] dat_r, int num)
        {
            //非同期
            string fil_n = Environment.CurrentDirectory + @"\TEMP\_" + num.ToString();
            // The left channel is written on a pool thread while the right is written on the
            // calling thread; Tsk_end2 then waits so both files are complete on return.
            Task t1 = Task.Run(() =>
            {
                using (BinaryWriter bw_l = new BinaryWriter(new FileStream(fil_n + "-0.tmp", FileMode.Create)))
                {
                    for (int i = 0; i < dat_l.Length; i++)
                    {
                        bw_l.Write(dat_l[i]);
                    }
                }
                return;
            });

            using (BinaryWriter bw_r = new BinaryWriter(new FileStream(fil_n + "-1.tmp", FileMode.Create)))
            {
                for (int i = 0; i < dat_r.Length; i++)
                {
                    bw_r.Write(dat_r[i]);
                }
            }

            //非同期
            Audio.Tsk_end2(ref t1);
            return;
        }

        //遅延特殊効果（左と右はあるけど、いいのか悪いのか判んない））
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static (double, double) Flo_rear(int num, (float, float) val1, ref List<float>[] dat, ref (double, double) lng)
        {
            // Moving average over the last num samples per channel. lng holds the running sums,
            // and the oldest sample is dropped before adding once the list holds num, so Count
            // never exceeds num. Example: num 3, inputs 1,2,3,4 leave [2,3,4], sum 9, result 3.
            if (num <= dat[0].Count)
            {
                lng.Item1 -= dat[0].First();
                dat[0].RemoveAt(0);
            }
            dat[0].Add(val1.Item1);
            lng.Item1 += dat[0].Last();
            if (num <= dat[1].Count)
            {
                lng.Item2 -= dat[1].First();
                dat[1].RemoveAt(0);
            }
            dat[1].Add(val1.Item2);
            lng.Item2 += dat[1].Last();
            return (lng.Item1 / dat[0].Count, lng.Item2 / dat[1].Count);
        }

        /// <summary>
        /// Builds the per-segment float results for one block. It fans the two input channels out
        /// to ch channels, applies the channel delays, then computes the segments in parallel and
        /// returns them in segment order through _ary.
        /// </summary>
        public static void Buf_trans(int hz, int pcm_num, float[][] dat, int ch, float[][] bak_dat, bool rb_5, bool real, out Vec_ary[] _ary, int max_len, int wait)
        {
            int cou = 0;
            // Takes one snapshot of Sur_MA so every segment task uses the same value even if the
            // setting changes mid-block.
            Interlocked.Exchange(ref cou, Frm1_c.Sur_MA);

            //長さをそろえる
            if (max_len != 0)
            {
                // Pads with zeros or truncates each input to max_len. The new arrays are stored
                // into the caller's outer array, so the caller sees them too.
                for (int a0 = 0; a0 < dat.Length; a0++)
                {
                    if (dat[a0].Length < max_len)
                    {
                        Array.Resize(ref dat[a0], max_len);
                    }
                    else if (dat[a0].Length > max_len)
                    {
                        dat[a0] = new Span<float>(dat[a0], 0, max_len).ToArray();
                    }
                }
            }

            // Channels 0 and 1 copy left and right. For 6 channels, 2 and 4 also get left and 3
            // and 5 get right; for 4, channel 2 gets left and 3 gets right. Any other extra
            // channel stays silent.
            var clone = new float[ch][];
            for (int ab = 0; ab < ch; ab++)
            {
                clone[ab] = new float[dat[0].Length];
            }
            Array.Copy(dat[0], clone[0], dat[0].Length);
            Array.Copy(dat[1], clone[1], dat[1].Length);
            switch (ch)
            {
                case 6:
                    Array.Copy(dat[0], clone[2], dat[0].Length);
                    Array.Copy(dat[1], clone[3], dat[1].Length);
                    Array.Copy(dat[0], clone[4], dat[0].Length);
                    Array.Copy(dat[1], clone[5], dat[1].Length);
                    break;
                case 4:
                    Array.Copy(dat[0], clone[2], dat[0].Length);
                    Array.Copy(dat[1], clone[3], dat[1].Length);
                    break;
                case 3:
                    break;
            }
            // Total delay passed to the workers: the samples Wait_add held back plus the caller's
            // own wait.
            int rea_wait = Wait_add(ref clone, hz, pcm_num) + wait;
            // Only rebinds the local variable; the caller's array keeps the two-channel data.
            dat = clone;

            // The loop below reads start[a0 + 1] up to start[max], so start holds the max + 1
            // segment boundaries.
            Audio.Tsk_init_ary(out bool[] use_simd, out int max, out int[] start, Frm1_c.xa_para, dat[0].Length, 4);
            Vec_ary[] ary = new Vec_ary[max];

            //区間ごとの演算（ＳＩＭＤの種類を選ぶ）
            Vec_ary Calc(int snow, int under, bool simd)
            {
                Vec_ary res = new Vec_ary();
                if (!simd)
                {
                    res.simd_type = 0;
                    res.dou = Simd1_cls.Flo_pcm_alu(pcm_num, snow, under, ch, dat, bak_dat, cou, rb_5, real, rea_wait);
                    res.ch = res.dou.Length;
                }
                else if (Frm1_c.use_avx)
                {
                    res.simd_type = 1;
                    res.v256 = Proc_avx.Flo_pcm_simd_avx(pcm_num, snow, under, ch, dat, bak_dat, cou, rb_5, real, out res.cko, rea_wait);
                    res.ch = res.v256.Length;
                }
                else
                {
                    res.simd_type = 2;
                    res.v128 = Proc_sse2.Flo_pcm_simd_sse2(pcm_num, snow, under, ch, dat, bak_dat, cou, rb_5, real, out res.cko, rea_wait);
                    res.ch = res.v128.Length;
                }
                return res;
            }

            // Segments 1..max-1 run on the thread pool; each lambda captures its own copies of the
            // bounds and index so the loop variable is not shared.
            Task[] tasks = new Task[max - 1];
            for (int a0 = 1; a0 < max; a0++)
            {
                int s = start[a0];
                int e = start[a0 + 1];
                int id = a0;
                bool swi = use_simd[id];
                tasks[a0 - 1] = Task.Run(() =>
                {
                    ary[id] = Calc(s, e, swi);
                });
            }

            // Segment 0 is computed on the calling thread while the others run, then all are
            // awaited before _ary is assigned.
            ary[0] = Calc(start[0], start[1], use_simd[0]);

            Audio.Tsk_end_ary(ref tasks);
            _ary = ary;
        }

        /// <summary>
        /// Delays selected channels by carrying each one's tail into the next block. pcm_num
        /// selects the buffer set: 0 uses delay2 and 1 uses delay. It returns the delay length of
        /// channel 4 for 6 channels or of channel 3 for 4 channels, and 0 otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Wait_add(ref float[][] dat, int hz, int pcm_num)
        {
            float wait_num = 0;
            float wait_num2 = 0;
            // Snapshots the shared settings once for this call.
            Interlocked.Exchange(ref wait_num, Frm1_c.delay);
            Interlocked.Exchange(ref wait_num2, Frm1_c.delay2);

            // With both delays at zero nothing is delayed and the saved tails are left as they
            // are.
            if ((wait_num == 0f) && (wait_num2 == 0f))
            {
                return 0;
            }

            //出力チャンネル数が変更された場合など
            if ((wait_num != wait_addint) || (wait_num2 != wait_addint2))
            {
                // A changed setting drops the saved tails, so the next block starts the new delay
                // from silence.
                wait_addint = wait_num;
                wait_addint2 = wait_num2;
                wait_save_a = null;
            }

            if (wait_save_a == null)
            {
                // Delay in samples. Example: hz 192000 with delay2 20 gives 3840, and 6-channel
                // channels 0 and 1 get half of that, 1920.
                int _ne = (int)((double)hz * wait_addint / 1000.0);
                int _ne2 = (int)((double)hz * wait_addint2 / 1000.0);

                wait_save_a = new float[2][][];
                // Caps the buffer length at the block length, so a tail never exceeds one block.
                if (pcm_num == 1 && dat[0] != null && _ne > dat[0].Length)
                {
                    _ne = dat[0].Length;
                }
                if (pcm_num == 0 && dat[0] != null && _ne2 > dat[0].Length)
                {
                    _ne2 = dat[0].Length;
                }

                wait_save_a[0] = new float[dat.Length][];
                wait_save_a[1] = new float[dat.Length][];

                switch (dat.Length)
                {
                    case 6:
                        // The paired channels start out sharing one zero array; after the first
                        // block each gets its own tail copy.
                        wait_save_a[0][0] = wait_save_a[0][1] = new float[_ne2 >> 1];
                        wait_save_a[0][4] = wait_save_a[0][5] = new float[_ne2];
                        wait_save_a[1][0] = wait_save_a[1][1] = new float[_ne >> 1];
                        wait_save_a[1][4] = wait_save_a[1][5] = new float[_ne];
                        break;
                    case 4:
                        wait_save_a[0][2] = wait_save_a[0][3] = new float[_ne2];
                        wait_save_a[1][2] = wait_save_a[1][3] = new float[_ne];
                        break;
                    case 3:
                    case 2:
                        return 0;
                }
            }

            // For 6 channels only 0, 1, 4 and 5 are delayed; for 4 channels only 2 and 3. With 2
            // or 3 channels nothing is touched and 0 is returned.
            for (int a0 = 0; a0 < dat.Length; a0++)
            {
                switch (dat.Length)
                {
                    case 5:
                    case 6:
                        if (a0 == 2) { continue; }
                        if (a0 == 3) { continue; }
                        break;
                    case 4:
                        if (a0 == 0) { continue; }
                        if (a0 == 1) { continue; }
                        break;
                    case 3:
                    case 2:
                        return 0;
                }
                float[] delayed = wait_save_a[pcm_num][a0];
                // A zero-length buffer means no delay for that channel, so its data passes through
                // unchanged.
                if (0 != delayed.Length)
                {
                    Array.Resize(ref delayed, delayed.Length + dat[a0].Length);
                    Array.Copy(dat[a0], 0, delayed, delayed.Length - dat[a0].Length, dat[a0].Length);
                    // delayed is now the carried-over tail followed by this block, cut back to this
                    // block's length. Each delayed channel therefore comes out late by the saved
                    // length. For example, hz 192000 and delay 20.5 give (int)(192000*20.5/1000) =
                    // 3936 samples.
                    delayed = new Span<float>(delayed, 0, delayed.Length - wait_save_a[pcm_num][a0].Length).ToArray();
                    // Saves the last samples of this block as the next block's tail, keeping the
                    // stream continuous; the first block therefore starts with zeros.
                    wait_save_a[pcm_num][a0] = new Span<float>(dat[a0], dat[a0].Length - wait_save_a[pcm_num][a0].Length, wait_save_a[pcm_num][a0].Length).ToArray();
                    dat[a0] = delayed;
                }
            }

            if (dat.Length == 6)
            {
                return wait_save_a[pcm_num][4].Length;
            }
            else if (dat.Length == 4)
            {
                return wait_save_a[pcm_num][3].Length;
            }

            return 0;
        }


        //次のＰＣＭを作る為のコード5 連結作業
        public static byte[] Final_pcm(Vec_ary[] f_wave, int bit)
        {
            // Uses xa_para as the segment count, so f_wave must hold at least that many entries.
            int max = Frm1_c.xa_para;
            Task[] tasks = new Task[max - 1];
            byte[][] add_tmp = new byte[max][];

            for (int a0 = 1; a0 < max; a0++)
            {
                int id = a0;
                tasks[id - 1] = Task.Run(() =>
                    {
                        add_tmp[id] = N_fin_pcm(f_wave[id], bit);
                    }
                );
            }

            //まずは復帰
            add_tmp[0] = N_fin_pcm(f_wave[0], bit);
            // Joining waits until every segment is converted, and indexing by segment keeps the
            // output in sample order regardless of task finish order.
            byte[] ret2 = Array.Empty<byte>();

            Audio.Tsk_end_ary(ref tasks);
            for (int a0 = 0; a0 < max; a0++)
            {
                Array.Resize(ref ret2, ret2.Length + add_tmp[a0].Length);
                Array.Copy(add_tmp[a0], 0, ret2, ret2.Length - add_tmp[a0].Length, add_tmp[a0].Length);
            }

            return ret2;
        }

        /// <summary>
        /// Picks the converter by output bit depth and by the segment's simd_type. A bit depth
        /// other than 16, 24 or 32, or an unknown simd_type, gives null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] N_fin_pcm(Vec_ary f_wave, int bit)
        {
            byte[] ret;

            switch (bit)
            {
                case 24:
                    ret = f_wave.simd_type switch
                    {
                        0 => Simd1_cls.Flo_to_bit24_alu(f_wave),
                        1 => Proc_avx.Flo_to_bit24_avx(f_wave),
                        2 => Proc_sse2.Flo_to_bit24_sse2(f_wave),
                        _ => null,
                    };
                    break;
                case 16:
                    ret = f_wave.simd_type switch
                    {
                        0 => Simd1_cls.Flo_to_bit16_alu(f_wave),
                        1 => Proc_avx.Flo_to_bit16_avx(f_wave),
                        2 => Proc_sse2.Flo_to_bit16_sse2(f_wave),
                        _ => null,
                    };
                    break;
                case 32:
                    ret = f_wave.simd_type switch
                    {
                        0 => Simd1_cls.Flo_to_bit32_alu(f_wave),
                        1 => Proc_avx.Flo_to_bit32_avx(f_wave),
                        2 => Proc_sse2.Flo_to_bit32_sse2(f_wave),
                        _ => null,
                    };
                    break;
                default:
                    ret = null;
                    break;
            }

            return ret;
        }
    }


}
