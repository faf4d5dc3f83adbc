/*
 * Checks SimpleRSA round trips with a freshly generated pair and with a fixed pair. It also checks
 * that CommCommand lines survive awkward arguments, and that FromBytes rejects text that is not a
 * command.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace Think.PDAServer.Client.Tests
{
    /// <summary>
    /// The protocol's encodings: RSA blocks and command lines.
    /// </summary>
    public class ProtocolTests
    {
        static readonly SimpleRSA.Key SHARED_PUBLIC_KEY = new() { Exponent = 257, Modulus = 2146292957 };
        static readonly SimpleRSA.Key SHARED_PRIVATE_KEY = new() { Exponent = 559509569, Modulus = 2146292957 };

        [Fact]
        public void RsaRoundTripsWithGeneratedAndSharedPairs()
        {
            SimpleRSA.GenerateKeys(out var publicKey, out var privateKey);
            // The trailing zeros test the padding: Decrypt cuts at the last nonzero byte, which
            // must be the 0x01 marker, so zeros that sit before the marker survive. For a
            // generated key, p and q lie below 2^24, so the modulus has 41 to 48 bits and plain
            // blocks are (bits - 1) / 8 = 5 bytes; these 22 bytes span five blocks.
            byte[] longData = [.. Encoding.UTF8.GetBytes("more than one block"), 0, 0, 0];
            // The empty array pads to one 5-byte block that holds only the 0x01 marker.
            foreach (var data in new[] { Array.Empty<byte>(), longData })
                Assert.Equal(data, SimpleRSA.Decrypt(SimpleRSA.Encrypt(data, publicKey), privateKey));

            Assert.Equal(publicKey.Modulus, privateKey.Modulus);
            var exponent = SimpleRSA.Encrypt(BitConverter.GetBytes(publicKey.Exponent), SHARED_PRIVATE_KEY);
            Assert.Equal(publicKey.Exponent, BitConverter.ToInt64(SimpleRSA.Decrypt(exponent, SHARED_PUBLIC_KEY), 0));
            Assert.Equal(longData, SimpleRSA.Decrypt(SimpleRSA.Encrypt(longData, SHARED_PUBLIC_KEY), SHARED_PRIVATE_KEY));
        }

        [Fact]
        public void CommandRoundTripsArgumentsThatHoldSeparatorsAndLineEnds()
        {
            // Base64 keeps the space and the CRLF off the line. The empty argument encodes to an
            // empty part, which TryFromBase64String reads back as "".
            var command = CommCommand.CommonCommand(Command.STOPSESSION, "S 1", "Bye\r\nsee you", "");

            var bytes = command.ToBytes();
            var read = CommCommand.FromBytes(bytes);

            Assert.DoesNotContain((byte)'\r', bytes);
            Assert.DoesNotContain((byte)'\n', bytes);
            Assert.Equal(Command.STOPSESSION, read.Command);
            // FromBytes gives strings, so element-wise equality holds only because the originals
            // are strings too.
            Assert.Equal(command.Arguments, read.Arguments);
        }

        /// <summary>
        /// "hello" fails int.TryParse, and "999" passes only while 999 is not a defined Command. In
        /// "3 not*base64", '*' is outside the base64 alphabet.
        /// </summary>
        [Theory]
        [InlineData("hello")]
        [InlineData("999")]
        [InlineData("3 not*base64")]
        public void FromBytesGivesNullForWhatIsNotACommand(string text)
        {
            Assert.Null(CommCommand.FromBytes(Encoding.UTF8.GetBytes(text)));
        }
    }
}
