using System;
using System.Runtime.InteropServices;

namespace game_01
{
    // c:\Windows\System32\winmm.dll

    public class MmTimer
    {
        // Summary:
        //     Retrieves the current system time.
        // Parameters:
        //   pmmt:
        //     Pointer to an MMTIME structure.
        //
        //   cbmmt:
        //     Size, in bytes, of the MMTIME structure.
        [DllImport("winmm.dll")]
        public static extern int timeGetSystemTime(out MmTime pmmt, int cbmmt);

        [DllImport("winmm.dll")]  // returns Milliseconds
         public static extern uint timeGetTime();

        [DllImport("winmm.dll")]
        // Summary:
        //     Starts a specified timer event.
        //
        // Parameters:
        //   uDelay:
        //     Event delay, in milliseconds. If this parameter is not in the range of the minimum
        //     and maximum timer resolutions, the function returns an error.
        //
        //   uResolution:
        //     Resolution of the timer event, in milliseconds. The resolution increases with smaller
        //     values; a resolution of 0 indicates periodic events should occur with the greatest
        //     possible accuracy. To reduce system overhead, however, you should use the maximum
        //     value appropriate for your application.
        //
        //   fptc:
        //     Callback function that is called when the timer event occurs.
        //
        //   dwUser:
        //     User-supplied callback data.
        //
        //   fuEvent:
        //     The type of timer callback event.
        //
        // Returns:
        //     If the function succeeds, it returns an identifier for the event. Otherwise,
        //     it returns NULL.
        public static extern int timeSetEvent(int uDelay, int uResolution, DgMmTimerCallback fptc, IntPtr dwUser, TimerFlag fuEvent);

        [DllImport("winmm.dll")]
        // Summary:
        //     Cancels a specified timer event.
        //
        // Parameters:
        //   uTimerID:
        //
        // Returns:
        //     If the function succeeds, it returns NULL. Otherwise, it returns an error
        //     code.
        public static extern int timeKillEvent(int uTimerID);

        [DllImport("winmm.dll")]
        // Summary:
        //     Queries the timer device to determine its resolution.
        //
        // Parameters:
        //   ptc:
        //     Pointer to a TIMECAPS structure that holds timer resolution information.
        //
        //   cbtc:
        //     Size, in bytes, of the TIMECAPS structure.
        public static extern int timeGetDevCaps(out TimeCaps ptc, int cbtc);

        [DllImport("winmm.dll")]
        // Summary:
        //     Sets the minimum timer resolution for an application or device driver.
        //
        // Parameters:
        //   uPeriod:
        //     Minimum resolution (in milliseconds) that the application or device driver will
        //     use. The resolution should be chosen with the uPeriod parameter and should
        //     be within the range supported by the timeGetDevCaps function.
        public static extern int timeBeginPeriod(int uPeriod);


        /// <summary>
        /// Each timeBeginPeriod call must be matched by a timeEndPeriod call with the same uPeriod.
        /// </summary>
        [DllImport("winmm.dll")]
        // Summary:
        //     Clears a previously set minimum timer resolution.
        //
        // Parameters:
        //   uPeriod:
        //     Minimum resolution, in milliseconds, to clear. This parameter should specify
        //     the same value that was set by a previous call to timeBeginPeriod.
        public static extern int timeEndPeriod(int uPeriod);


        private void Tim_test()
        {
            // CapsTest
            TimeCaps aTimeCaps;
            // The struct size is passed so winmm knows how many bytes it may write into aTimeCaps.
            MmTimer.timeGetDevCaps(out aTimeCaps, Marshal.SizeOf(typeof(TimeCaps)));

        }


        public int Ex_timer_start(TimerFlag tfg, ref DgMmTimerCallback buf, DgMmTimerCallback dgtc, int time, int track)
        {
            //  API call -마지막 인수는 콜배 함수의 매개변수로 사용된다. 공용체 데이터형으로 데이터 타입을 맞추어야 한다. 대리자가 어느 함수와 호출목적인지 구분해서 알려준다.  상수영역의 NULL 타이머부분
            dgtc.Invoke(track, 0, 0, 0, 0);  
            // The delegate is handed to native code, so the caller must keep buf referenced until
            // the timer is killed. Otherwise the GC can collect it while winmm still calls it.
            buf = new DgMmTimerCallback(dgtc.Invoke);

            // Delay and resolution are both set to time (ms). For example, time 10 fires about every
            // 10 ms when tfg is periodic. track travels as dwUser and comes back as the callback's
            // third argument. A return of 0 means the event was not created.
            return timeSetEvent(time, time, buf, (IntPtr)track, tfg);
        }

        public void Ex_timer_end(ref DgMmTimerCallback buf, int timerID, int timer)
        {
            // 0 is the failure id from timeSetEvent, so there is nothing to kill.
            if (timerID != 0)
            {
                timeKillEvent(timerID);
                // timerID is passed by value, so this reset does not reach the caller; the
                // caller's copy keeps the old id.
                timerID = 0;
            }

            // Drops the caller's delegate reference only after the event is killed, so no native
            // callback can still target it.
            buf = null;
        }
    }//class 

    public delegate void DgMmTimerCallback(int uTimerID, int uMsg, int dwUser, int dw1, int dw2);

    [StructLayout(LayoutKind.Sequential)]
    public struct MmTime
    {
        public uint wType;
        public uint ms;
        public uint pad;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TimeCaps
    {
        public uint wPeriodMin;
        public uint wPeriodMax;
    }

    public enum TimerFlag
    {
        OneShot = 0,
        Periodic = 1
    }
}
