/*
 * Checks two standalone rules: the password hash is standard CRC-32, and a timer that is stopped
 * and started again fires only once.
 */
using Xunit;

namespace CYTATOR.Tests
{
    public class RuleTests
    {
        [Fact]
        public void PasswordHashIsStandardCrc32()
        {
            // "123456789" is the usual CRC-32 check input with result 0xCBF43926; because that is
            // above int.MaxValue, the cast is unchecked to the negative int.
            Assert.Equal(unchecked((int)0xCBF43926), new CRC32().Calc("123456789"));
        }

        [Fact]
        public void TimerStoppedAndStartedAgainCountsDownOnce()
        {
            int elapsed = 0;
            var timer = new Timer(2000, 0);
            timer.Elapsed += (s, e) => System.Threading.Interlocked.Increment(ref elapsed);
            _ = timer.Start();
            timer.Stop();
            _ = timer.Start();
            // At 1500 ms the count must still be zero for a timer created with 2000, and then it
            // must reach exactly 1 within five seconds.
            System.Threading.Thread.Sleep(1500);
            Assert.Equal(0, elapsed);
            Assert.True(System.Threading.SpinWait.SpinUntil(() => elapsed == 1, 5000));
        }
    }
}
