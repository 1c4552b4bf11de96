using CyviNo.Cryptography;
using Xunit;

namespace CyviNo.Tests.Cryptography
{
    public class StringObfuscatorTests
    {
        [Theory]
        [InlineData("A")]
        [InlineData("Password123!")]
        [InlineData("Grüße aus Köln, øæå")]
        public void ObfuscatedStringUnobfuscatesToItself(string text)
        {
            uint[] obfuscated = StringObfuscator.ObfuscateString(text);

            Assert.Equal(text.Length, obfuscated.Length);
            Assert.Equal(text, StringObfuscator.UnobfuscateIntArray(obfuscated));
        }

        [Fact]
        public void TwoObfuscationsOfOneStringDiffer()
        {
            string text = "the same text, obfuscated twice";

            // Equal input giving unequal arrays means each call adds something besides the text,
            // so comparing arrays can't stand in for comparing strings.
            Assert.NotEqual(StringObfuscator.ObfuscateString(text), StringObfuscator.ObfuscateString(text));
        }

        [Fact]
        public void NullAndEmptyGiveNull()
        {
            Assert.Null(StringObfuscator.ObfuscateString(null));
            Assert.Null(StringObfuscator.ObfuscateString(string.Empty));
            Assert.Null(StringObfuscator.UnobfuscateIntArray(null));
            Assert.Null(StringObfuscator.UnobfuscateIntArray(new uint[0]));
        }
    }
}
