using System;
using System.IO;
using System.Numerics;

namespace Think.PDAServer.Client
{
    /// <summary>
    /// Textbook RSA on small keys: each block is raised to the key's exponent modulo its modulus.
    /// </summary>
    internal static class SimpleRSA
    {
        /// <summary>
        /// One half of a key pair.
        /// </summary>
        public struct Key
        {
            /// <summary>
            /// Exponent that blocks are raised to.
            /// </summary>
            public long Exponent;

            /// <summary>
            /// Modulus shared by both halves of the pair.
            /// </summary>
            public long Modulus;
        }

        /// <summary>
        /// Encrypts <paramref name="data"/>, padded with 0x01 and zeros, in blocks smaller than the modulus.
        /// </summary>
        public static byte[] Encrypt(byte[] data, Key key)
        {
            var (plainSize, cipherSize) = BlockSizes(key);
            var padded = new byte[(data.Length / plainSize + 1) * plainSize];
            data.CopyTo(padded, 0);
            padded[data.Length] = 1;
            return Transform(padded, key, plainSize, cipherSize);
        }

        /// <summary>
        /// Decrypts what <see cref="Encrypt"/> made with the other half of the pair.
        /// </summary>
        public static byte[] Decrypt(byte[] data, Key key)
        {
            var (plainSize, cipherSize) = BlockSizes(key);
            var padded = Transform(data, key, cipherSize, plainSize);
            int end = Array.FindLastIndex(padded, b => b != 0);
            if (end < 0 || padded[end] != 1)
                throw new InvalidDataException("Data is not RSA encrypted with this key.");
            return padded[..end];
        }

        /// <summary>
        /// Makes a fresh key pair whose modulus fits in a long.
        /// </summary>
        public static void GenerateKeys(out Key publicKey, out Key privateKey)
        {
            const long exponent = 65537;
            long p, q, phi;
            do
            {
                p = RandomPrime();
                q = RandomPrime();
                phi = (p - 1) * (q - 1);
            } while (p == q || BigInteger.GreatestCommonDivisor(exponent, phi) != 1);

            long inverse = (long)ModInverse(exponent, phi);
            publicKey = new() { Exponent = exponent, Modulus = p * q };
            privateKey = new() { Exponent = inverse, Modulus = p * q };
        }

        static (int plainSize, int cipherSize) BlockSizes(Key key)
        {
            long bits = new BigInteger(key.Modulus).GetBitLength();
            return ((int)(bits - 1) / 8, (int)(bits + 7) / 8);
        }

        static byte[] Transform(byte[] data, Key key, int inSize, int outSize)
        {
            if (data.Length % inSize != 0)
                throw new InvalidDataException("Data is not a whole number of RSA blocks.");
            var result = new byte[data.Length / inSize * outSize];
            for (int block = 0; block < data.Length / inSize; ++block)
            {
                var value = BigInteger.ModPow(new BigInteger(data.AsSpan(block * inSize, inSize), isUnsigned: true), key.Exponent, key.Modulus);
                if (!value.TryWriteBytes(result.AsSpan(block * outSize, outSize), out _, isUnsigned: true))
                    throw new InvalidDataException("RSA block does not fit the key.");
            }
            return result;
        }

        static long RandomPrime()
        {
            while (true)
            {
                long candidate = Random.Shared.NextInt64(1 << 20, 1 << 24) | 1;
                bool prime = true;
                for (long divisor = 3; prime && divisor * divisor <= candidate; divisor += 2)
                    prime = candidate % divisor != 0;
                if (prime)
                    return candidate;
            }
        }

        static BigInteger ModInverse(BigInteger value, BigInteger modulus)
        {
            BigInteger oldR = value, r = modulus, oldS = 1, s = 0;
            while (r != 0)
            {
                var quotient = oldR / r;
                (oldR, r) = (r, oldR - quotient * r);
                (oldS, s) = (s, oldS - quotient * s);
            }
            return (oldS % modulus + modulus) % modulus;
        }
    }
}
