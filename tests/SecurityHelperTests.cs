using PELTANIX.Common.Utilities;
using Xunit;

namespace PELTANIX.VUE.DocumentManager.WindowsService.Tests
{
    public class SecurityHelperTests
    {
        [Fact]
        public void DecryptReadsOpensslCiphersOfEachKeyAndEmptyGivesEmpty()
        {
            // printf 'Secret1' | openssl enc -des-ede -K <MD5 of the key> -nosalt -base64
            Assert.Equal("Secret1", SecurityHelper.Decrypt("Woqxcnev2CE=", true));
            Assert.Equal("Secret1", SecurityHelper.Decrypt("QfZVxq4M6PY=", "AnotherKey"));
            Assert.Equal("", SecurityHelper.Decrypt("", true));
        }
    }
}
