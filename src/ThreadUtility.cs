/*
 * Reports the calling thread's CPU time and records thread names keyed by the operating-system
 * thread id. SetCurrentThreadName stores a name in AppDomain data under "ThreadName." plus the
 * Win32 id, and GetThreadNameFromAppDomain reads it back by that id. A name must therefore be set
 * on the thread itself before another thread can look it up. Both the timing and lookup methods
 * swallow failures and fall back to zeros or an empty string.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SynchronizerNS
{
    public static class ThreadUtility
    {
        /// <summary>
        /// Win32 pseudo-handle that stands for the calling thread; it needs no closing.
        /// </summary>
        static readonly IntPtr CurrentThreadHandle = (IntPtr)(-2);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetThreadTimes(IntPtr hThread, 
                                out FILETIME lpCreationTime, out FILETIME lpExitTime, out FILETIME lpKernelTime, out FILETIME lpUserTime);

        [DllImport("kernel32.dll")]
        static extern int GetCurrentThreadId();


        public static void CurrentThreadTime(out int userTime_ms, out int kernelTime_ms)
        {
            // Both outputs stay zero if GetThreadTimes fails or throws.
            userTime_ms = 0;
            kernelTime_ms = 0;
            
            ulong low;
            ulong high;

            try
            {
                if (GetThreadTimes(ThreadUtility.CurrentThreadHandle, out _, out _, out FILETIME kernelTime, out FILETIME userTime))
                {
                    // Casting to uint first keeps a low word with its top bit set from
                    // sign-extending when widened to ulong.
                    low = (uint)userTime.dwLowDateTime;
                    high = (uint)userTime.dwHighDateTime; high = high << 32;
                    // FILETIME counts 100-nanosecond ticks, as TimeSpan does, so dividing by
                    // TicksPerMillisecond gives milliseconds; e.g. 25,000,000 ticks become 2500 ms.
                    userTime_ms = (int)((high | low) / TimeSpan.TicksPerMillisecond);

                    high = (uint)kernelTime.dwHighDateTime; high = high << 32;
                    low = (uint)kernelTime.dwLowDateTime;
                    kernelTime_ms = (int)((high | low) / TimeSpan.TicksPerMillisecond);

                    return;
                }
            }
            catch (Exception)
            {
            }


            return;
        }

        public static void SetCurrentThreadName(string name)
        {
            if(!string.IsNullOrEmpty(name))
            {
                // A thread's Name can be assigned only once, so an existing name is kept, while
                // the AppDomain entry below is always overwritten.
                if (Thread.CurrentThread.Name == null)
                {
                    Thread.CurrentThread.Name = name;       //may fail
                }

                AppDomain.CurrentDomain.SetData("ThreadName." + GetCurrentThreadId(), name);
            }
        }

        public static string GetThreadNameFromAppDomain(int win32ThreadId)
        {
            string name = "";
            try
            {
                // A missing entry yields null and a non-string value makes the cast throw; both
                // cases end as "".
                name = (string)AppDomain.CurrentDomain.GetData("ThreadName." + win32ThreadId);
                if(name == null)
                {
                    name = "";
                }
            }
            catch (Exception)
            {
                name = "";
            }

            return name;
        }
    }
}
