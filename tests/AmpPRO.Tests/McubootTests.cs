/*
 * Builds MCUboot images in memory, writes each to its own temporary file and checks that
 * Mcuboot.GetFileInfo reads the header and TLVs, that Mcuboot.Process refuses an image whose
 * SHA-256 TLV is wrong or incomplete, and that Utility.DecryptAES decrypts counter mode. Image
 * assembles header, body, protected TLV area and hash TLV area; its optional arguments each break
 * one part so the tests can probe one parse rule at a time. Every test instance gets a fresh GUID
 * path, removed in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Utilities;
using Xunit;

namespace AmpPRO.Tests
{
    public class McubootTests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pufm");

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, so a test that never wrote one
            // still disposes cleanly.
            File.Delete(path);
        }

        private static byte[] Tlv(byte type, byte[] value)
        {
            // A TLV entry: type byte, a zero byte, the value length as a ushort in BitConverter
            // byte order, then the value.
            return new byte[] { type, 0 }.Concat(BitConverter.GetBytes((ushort)value.Length)).Concat(value).ToArray();
        }

        private static byte[] TlvArea(ushort magic, byte[] tlvs)
        {
            // An area header holds its magic and a total length that counts its own four bytes,
            // e.g. one 36-byte hash TLV gives 40.
            return BitConverter.GetBytes(magic).Concat(BitConverter.GetBytes((ushort)(4 + tlvs.Length))).Concat(tlvs).ToArray();
        }

        /// <summary>
        /// An unsigned MCUboot image: a 32-byte header, 64 image bytes, the protected TLVs with
        /// name, type and block count, and the unprotected TLVs with the SHA-256 of all before
        /// (or the first hashLength bytes of it, as a TLV of type hashType).
        /// </summary>
        private static byte[] Image(byte[] imageType = null, uint headerMagic = 0x96f3b83d, ushort unprotectedMagic = 0x6907,
            byte hashType = 0x10, int hashLength = 32)
        {
            byte[] prot = TlvArea(0x6908, Tlv(0xA0, Encoding.UTF8.GetBytes("AmpApp"))
                .Concat(Tlv(0xA1, imageType ?? BitConverter.GetBytes(3u)))
                .Concat(Tlv(0xA2, BitConverter.GetBytes(1234u))).ToArray());
            // Ten fields adding up to 32 bytes: magic, load address, header size 32, protected TLV
            // length, image size 64, flags, version 1.2.3 with build 45, padding.
            byte[] header = BitConverter.GetBytes(headerMagic)
                .Concat(BitConverter.GetBytes(0x10000u))
                .Concat(BitConverter.GetBytes((ushort)32))
                .Concat(BitConverter.GetBytes((ushort)prot.Length))
                .Concat(BitConverter.GetBytes(64u))
                .Concat(BitConverter.GetBytes(0u))
                .Concat(new byte[] { 1, 2 })
                .Concat(BitConverter.GetBytes((ushort)3))
                .Concat(BitConverter.GetBytes(45u))
                .Concat(new byte[4]).ToArray();
            // The hash covers header, body and protected TLVs, in that order.
            byte[] signed = header.Concat(Enumerable.Range(0, 64).Select(i => (byte)i)).Concat(prot).ToArray();
            // hashLength can truncate the digest, and hashType can label it with another type, to
            // test Process's refusals.
            return signed.Concat(TlvArea(unprotectedMagic, Tlv(hashType, SHA256.HashData(signed).Take(hashLength).ToArray()))).ToArray();
        }

        [Fact]
        public void GetFileInfoReadsTheHeaderAndTheTlvs()
        {
            File.WriteAllBytes(path, Image());

            McubootInfo info = Mcuboot.GetFileInfo(path);

            Assert.Equal(0x10000u, info.load_address);
            Assert.Equal(64u, info.image_size);
            Assert.Equal(32u, info.header_size);
            Assert.Equal("AmpApp", info.image_name);
            Assert.Equal(McubootInfo.ImageType.RELEASE, info.image_type);
            Assert.Equal(1234ul, info.fs_block_count);
            // The version prints as major.minor.revision with the build in brackets, and only the
            // file name, not the full path, is shown.
            Assert.Equal("\r\nImage Name  - AmpApp\r\n  Filename  - " + Path.GetFileName(path) + "\r\n  Load addr - 0x10000\r\n" +
                "  Size      - 64 bytes\r\n  Version   - 1.2.3(Build 45)", info.ToString());
        }

        [Theory]
        [InlineData(0x12345678u, (ushort)0x6907)]
        [InlineData(0x96f3b83du, (ushort)0x6908)]
        public void AWrongMagicGivesNull(uint headerMagic, ushort unprotectedMagic)
        {
            File.WriteAllBytes(path, Image(headerMagic: headerMagic, unprotectedMagic: unprotectedMagic));

            Assert.Null(Mcuboot.GetFileInfo(path));
        }

        [Theory]
        [InlineData(new byte[] { 1, 0, 0, 0 }, McubootInfo.ImageType.DSP_LOADER_FILE)]
        [InlineData(new byte[] { 2 }, McubootInfo.ImageType.FILESYSTEM)]
        [InlineData(new byte[] { 3, 0 }, McubootInfo.ImageType.RELEASE)]
        [InlineData(new byte[] { 9, 0, 0, 0 }, McubootInfo.ImageType.DSP_LOADER_FILE)]
        [InlineData(new byte[] { 2, 0, 0, 0, 0 }, McubootInfo.ImageType.DSP_LOADER_FILE)]
        public void TheImageTypeTlvMapsToAType(byte[] value, McubootInfo.ImageType expected)
        {
            File.WriteAllBytes(path, Image(imageType: value));

            Assert.Equal(expected, Mcuboot.GetFileInfo(path).image_type);
        }

        [Fact]
        public void ProcessRefusesAnImageWhoseHashDoesNotMatch()
        {
            byte[] image = Image();
            // Byte 40 lies inside the 64-byte body (bytes 32 to 95), so the image parses but no
            // longer matches its hash.
            image[40] ^= 0xFF;
            File.WriteAllBytes(path, image);

            Assert.False(new Mcuboot(path).Process());
        }

        [Theory]
        [InlineData((byte)0x01, 32)]
        [InlineData((byte)0x10, 16)]
        public void ProcessRefusesAnImageWithoutACompleteHash(byte hashType, int hashLength)
        {
            File.WriteAllBytes(path, Image(hashType: hashType, hashLength: hashLength));

            Assert.False(new Mcuboot(path).Process());
        }

        [Fact]
        public void DecryptAESDecryptsCounterMode()
        {
            // NIST SP 800-38A, F.5.1: CTR-AES128.
            byte[] key = Convert.FromHexString("2b7e151628aed2a6abf7158809cf4f3c");
            byte[] iv = Convert.FromHexString("f0f1f2f3f4f5f6f7f8f9fafbfcfdfeff");
            byte[] cipherText = Convert.FromHexString("874d6191b620e3261bef6864990db6ce9806f66b7970fdff8617187bb9fffdff" +
                "5ae4df3edbd5d35e5b4f09020db03eab1e031dda2fbe03d1792170a0f3009cee");
            MemoryStream plainText = new MemoryStream();

            // The whole 64-byte cipher text is processed in one call, crossing four 16-byte
            // counter blocks.
            Utility.DecryptAES(new MemoryStream(cipherText), plainText, (uint)cipherText.Length, key, iv);

            Assert.Equal("6bc1bee22e409f96e93d7e117393172aae2d8a571e03ac9c9eb76fac45af8e51" +
                "30c81c46a35ce411e5fbc1191a0a52eff69f2445df4f9b17ad2b417be66c3710", Convert.ToHexString(plainText.ToArray()).ToLowerInvariant());
        }
    }
}
