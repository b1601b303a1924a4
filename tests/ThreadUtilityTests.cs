/*
 * Tests ThreadUtility's reading of the current thread's CPU time and its lookup of a thread name
 * by OS thread id. gettid comes from the C library, so these tests need a platform whose libc
 * exports it.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
namespace SynchronizerNS.Tests
{
    public class ThreadUtilityTests
    {
        [DllImport("libc")]
        private static extern int gettid();

        [Fact]
        public void CurrentThreadTimeGrowsAcrossACpuBoundLoop()
        {
            ThreadUtility.CurrentThreadTime(out int userBefore, out int kernelBefore);
            TestStatFactory.Spin(300);
            ThreadUtility.CurrentThreadTime(out int userAfter, out int kernelAfter);
            // The bounds are wide: a 300 ms busy spin only has to raise the user-plus-kernel total
            // by between 1 and 1000.
            Assert.InRange(userAfter + kernelAfter - userBefore - kernelBefore, 1, 1000);
        }

        [Fact]
        public void ThreadNameIsFoundByTheThreadsOsId()
        {
            int osId = 0;
            // The thread records its own OS id; Join makes that write visible before it is read.
            var thread = new Thread(() => { ThreadUtility.SetCurrentThreadName("named-worker"); osId = gettid(); });
            thread.Start();
            thread.Join();
            Assert.Equal("named-worker", thread.Name);
            Assert.Equal("named-worker", ThreadUtility.GetThreadNameFromAppDomain(osId));
            // -1 matches no thread, so an empty string is expected.
            Assert.Equal("", ThreadUtility.GetThreadNameFromAppDomain(-1));
        }
    }
}
