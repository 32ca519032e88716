using System;
using System.IO;
using System.Security.Cryptography;

namespace Utilities
{
    /// <summary>
    /// Helpers for reading MCUboot image files.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Reads the little-endian value of a TLV's 1 to 4 bytes at offset. Any other length, or
        /// bytes that run past the array, give false.
        /// </summary>
        public static bool ConvertByteArrayToUInt(byte[] data, uint offset, ushort length, out uint value)
        {
            value = 0;
            if (length < 1 || length > 4 || (long)offset + length > data.Length)
            {
                return false;
            }

            for (int i = length - 1; i >= 0; i--)
            {
                value = (value << 8) | data[offset + i];
            }
            return true;
        }

        /// <summary>
        /// Decrypts size bytes of input into output with AES in counter mode, as MCUboot encrypts
        /// images: AES-128 or AES-256 by the key's length, the counter block starting at iv and
        /// counting up big-endian once per 16 bytes.
        /// </summary>
        public static void DecryptAES(Stream input, Stream output, uint size, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] counter = (byte[])iv.Clone();
                byte[] keyStream = new byte[16];
                byte[] block = new byte[16];

                long remaining = size;
                while (remaining > 0)
                {
                    int wanted = (int)Math.Min(16, remaining);
                    int count = input.ReadAtLeast(block.AsSpan(0, wanted), wanted, false);
                    if (count == 0)
                    {
                        break;
                    }

                    aes.EncryptEcb(counter, keyStream, PaddingMode.None);
                    for (int i = 0; i < count; i++)
                    {
                        block[i] ^= keyStream[i];
                    }
                    output.Write(block, 0, count);
                    remaining -= count;

                    // Next counter block: add one to the big-endian 128-bit number.
                    for (int i = counter.Length - 1; i >= 0 && ++counter[i] == 0; i--)
                    {
                    }
                }
            }
        }
    }
}
