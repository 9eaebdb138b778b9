using Xunit;

namespace CYTATOR.Tests
{
    public class RuleTests
    {
        [Fact]
        public void PasswordHashIsStandardCrc32()
        {
            Assert.Equal(unchecked((int)0xCBF43926), new CRC32().Calc("123456789"));
        }
    }
}
