/*
 * Parses and verifies firmware images in the MCUboot layout. GetFileInfo reads the 32-byte header,
 * then walks the protected and unprotected TLV areas that follow the image. It collects sizes,
 * version, type, encryption flags, hash, wrapped key and signature into a McubootInfo. The
 * constructor runs that parse once and keeps the result. Process then loads the whole file into
 * one buffer, decrypts the image region in place when the header flags ask for it, and checks both
 * the stored SHA256 and an RSA-PSS signature over header, image and protected TLVs. ImageStream
 * hands out the image bytes from that buffer, so it relies on Process having returned true first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Utilities;

namespace AmpPRO
{
    /// <summary>
    /// Holds one image file: its parsed metadata from construction onward, and its full contents
    /// once Process has run.
    /// </summary>
    public class Mcuboot
    {

        /// <summary>
        /// Must match the first four bytes of the header, read in host byte order by BitConverter,
        /// or parsing returns null.
        /// </summary>
        const UInt32 HEADER_MAGIC = 0x96f3b83d;
        /// <summary>
        /// Low 16 bits of the info word that opens the protected TLV area; the upper 16 bits give
        /// that area's total length, including the 4-byte info word.
        /// </summary>
        const UInt16 TRAILER_PROTECTED_MAGIC = 0x6908; // protected
        /// <summary>
        /// Same layout as the protected magic, for the unprotected TLV area that must always be
        /// present.
        /// </summary>
        const UInt16 TRAILER_UNPROTECTED_MAGIC = 0x6907; // unprotected
        /// <summary>
        /// TLV tag values. Tags are read from the file as single bytes, so the unprotected parser
        /// casts these to byte before matching.
        /// </summary>
        const UInt32 IMAGE_TLV_KEYHASH = 0x01;
        const UInt32 IMAGE_TLV_SHA256 = 0x10;
        const UInt32 IMAGE_TLV_RSA2048_PSS = 0x20;
        const UInt32 IMAGE_TLV_ECDSA224 = 0x21;
        const UInt32 IMAGE_TLV_ECDSA_SIG = 0x22;
        const UInt32 IMAGE_TLV_RSA3072_PSS = 0x23;
        const UInt32 IMAGE_TLV_ED25519 = 0x24;
        const UInt32 IMAGE_TLV_ENC_RSA2048 = 0x30;
        const UInt32 IMAGE_TLV_ENC_KW = 0x31;
        const UInt32 IMAGE_TLV_ENC_EC256 = 0x32;
        const UInt32 IMAGE_TLV_ENC_X25519 = 0x33;
        const UInt32 IMAGE_TLV_DEPENDENCY = 0x40;
        const UInt32 IMAGE_TLV_SEC_CNT = 0x50;
        /// <summary>
        /// Custom protected-area tags, declared as byte so they match the tag byte without a cast.
        /// </summary>
        const byte IMAGE_TLV_IMAGE_NAME = 0xa0;
        const byte IMAGE_TLV_IMAGE_TYPE = 0xa1;
        const byte IMAGE_TLV_FILESYSTEM_BLOCK_COUNT = 0xa2;

        /// <summary>
        /// Kept so Process can reopen the file; parsing at construction uses its own stream, which
        /// is closed afterwards.
        /// </summary>
        string m_file_path;
        /// <summary>
        /// Sized to the whole file by Process. After a successful run it holds header and trailer
        /// as stored and the image region in plaintext, even when the file was encrypted. It stays
        /// null until Process gets that far.
        /// </summary>
        byte[] release_file_bytes;

        /// <summary>
        /// Null when the file could not be opened or its header or trailer failed to parse; Process
        /// and ImageType both check for this.
        /// </summary>
        public McubootInfo m_file_info { get; private set; }
        public Mcuboot(string mcuboot_file_path)
        {
            m_file_path = mcuboot_file_path;
            // The parse happens here, so a bad file never throws from the constructor; it just
            // leaves m_file_info null.
            m_file_info = GetFileInfo(m_file_path);
        }

        /// <summary>
        /// Opens the file read-only and delegates to the stream overload, passing only the file
        /// name for display.
        /// </summary>
        static public McubootInfo GetFileInfo(string mcuboot_file)
        {
            // Create McubootInfo and initialiize
            McubootInfo info = null;
            // The try covers parsing as well as opening, so a malformed TLV length that runs past
            // a buffer is also logged and turned into a null result.
            try
            {
                // Want it to close when done
                using (FileStream fs = new FileStream(mcuboot_file, FileMode.Open, FileAccess.Read))
                {
                    info = GetFileInfo(fs, Path.GetFileName(mcuboot_file));
                }
            }
            catch (Exception ex)
            {
                // Handle the exception here
                Console.WriteLine("Exception opening file: " + ex.Message);
            }

            // Null on any failure, whether from the open, an exception, or a null from the stream
            // overload.
            return info;
        }

        /// <summary>
        /// Reports RESERVED when parsing failed, so callers can branch on type without a separate
        /// null check.
        /// </summary>
        public McubootInfo.ImageType ImageType()
        {
            if(m_file_info == null)
            {
                return McubootInfo.ImageType.RESERVED;
            }
            return m_file_info.image_type;
        }

        /// <summary>
        /// Loads, decrypts and verifies the file in that order, returning false at the first
        /// failure after logging why. Every later step reads from release_file_bytes, which is
        /// filled in file order: header first, then image (raw or decrypted), then the trailer. On
        /// false, the buffer may be only partly filled, so ImageStream must not be used.
        /// </summary>
        public bool Process()
        {
            // The file is checked again here because it may have changed since the constructor
            // parsed it.
            if (!File.Exists(m_file_path))
            {
                Console.WriteLine("Can't process the release file. It does not exist: " + m_file_path);
                return false;
            }

            if (m_file_info == null)
            {
                Console.WriteLine("Can't process the release file. Its header could not be parsed: " + m_file_path);
                return false;
            }

            using (FileStream fs = File.OpenRead(m_file_path))
            {
                // File.OpenRead throws rather than returning null, so this branch only matters if
                // the stream is not readable.
                if (fs == null || !fs.CanRead)
                {
                    Console.WriteLine("Failed to open file for reading: " + fs.Name);
                    fs?.Close();
                    return false;
                }

                // Allocate to the file size
                release_file_bytes = new byte[fs.Length];

                // The header is never encrypted
                int result = fs.Read(release_file_bytes, 0, (int)m_file_info.header_size);
                // A short read is treated as failure rather than retried.
                if (result != m_file_info.header_size)
                {
                    Console.WriteLine($"Failed to read image header from file. Expected {m_file_info.header_size} bytes, read {result}");
                    return false;
                }

                // Tracks each Seek result so a file shorter than the header claims is caught
                // before reading.
                long file_pos;
                // Handle any encryption
                if (m_file_info.encrypted_aes128 || m_file_info.encrypted_aes256)
                {
                    // Decrypts the AES key carried in the ENC_RSA2048 TLV using OAEP with SHA-256.
                    // Any exception, including a null aes_wrapped_key, ends Process with false.
                    byte[] key = null;
                    using (RSA rsa = new RSACng())
                    {
                        // Loads the private half of the key pair from the XML string stored in
                        // this class.
                        rsa.FromXmlString(encrypt_private_key_xml);
                        try
                        {
                            // Decrypt the AES key
                            key = rsa.Decrypt(m_file_info.aes_wrapped_key, RSAEncryptionPadding.OaepSHA256);
                            if (key == null)
                            {
                                Console.WriteLine("Failed to decrypt the AES key.");
                                return false;
                            }
                            Console.WriteLine($"Decrypted AES key[{key.Length} bytes]");
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("EXCEPTION when decrypting the AES key: " + e.Message);
                            return false;
                        }
                    }
                    // Set the IV (IV is not secure, so it's fixed)
                    byte[] iv = new byte[16];
                    // Leaves the 16-byte IV all zero, so decryption is reproducible from the key
                    // alone.
                    Array.Clear(iv, 0, iv.Length);

                    // Move to the start of the encrypted image
                    file_pos = fs.Seek(m_file_info.header_size, SeekOrigin.Begin);
                    if (file_pos != m_file_info.header_size)
                    {
                        Console.WriteLine($"Failed to seek to enc image in file. Expected offset {m_file_info.header_size}, seek returned {file_pos}");
                        return false;
                    }

                    // Pretend like the encrypted image starts at the header_size offset. Decryption overwrites the input
                    // stream while reading from it.
                    MemoryStream decrypted_stream = new MemoryStream(release_file_bytes, (int)m_file_info.header_size, (int)m_file_info.image_size, true);
                    // Reads image_size bytes of ciphertext from the current file position, which
                    // the Seek above set to header_size.
                    Utility.DecryptAES(fs, decrypted_stream, m_file_info.image_size, key, iv);
                    Console.WriteLine($"Decrypted image. Image size: {m_file_info.image_size} Decrypted Size: {decrypted_stream.Length}");
                }
                else
                {
                    // Move to the start of the image
                    file_pos = fs.Seek(m_file_info.header_size, SeekOrigin.Begin);
                    if (file_pos != m_file_info.header_size)
                    {
                        Console.WriteLine($"Failed to seek to image in file. Expected offset {m_file_info.header_size}, seek returned {file_pos}");
                        return false;
                    }

                    // If the image is not encrypted, all we have to do is read it into the stream.
                    result = fs.Read(release_file_bytes, (int)m_file_info.header_size, (int)m_file_info.image_size);
                    if (result != m_file_info.image_size)
                    {
                        Console.WriteLine($"Failed to read image from file. Expected {m_file_info.image_size} bytes, read {result}");
                        return false;
                    }
                }

                // Read the remainder of the file (trailer)
                int trailer_offset = (int)(m_file_info.header_size + m_file_info.image_size);
                file_pos = fs.Seek(trailer_offset, SeekOrigin.Begin);
                if (file_pos != trailer_offset)
                {
                    Console.WriteLine($"Failed to seek after image in file. Expected offset {trailer_offset}, seek returned {file_pos}");
                    return false;
                }
                int remaining_size = release_file_bytes.Length - trailer_offset;
                result = fs.Read(release_file_bytes, trailer_offset, remaining_size);
                if (result != remaining_size)
                {
                    Console.WriteLine($"Failed to read remaining bytes from file. Expected {remaining_size} bytes, read {result}");
                    return false;
                }

                // The hashed and signed region covers header, image and protected TLVs. For
                // example, 512 + 4096 + 24 gives 4632 bytes. Because the image region already
                // holds plaintext, the hash is taken over the decrypted image.
                int protected_image_size = (int)(m_file_info.header_size + m_file_info.image_size + m_file_info.protected_tlv_length);
                // SHA256 the header, image and protected TLVs
                using (SHA256 sha256 = SHA256.Create())
                {
                    sha256.ComputeHash(release_file_bytes, 0, protected_image_size);
                    // Guards against a trailer without a SHA256 TLV, or with one shorter than the
                    // 32-byte digest, before comparing by index.
                    if (m_file_info.sha256 == null || m_file_info.sha256.Length < sha256.Hash.Length)
                    {
                        Console.WriteLine("The image trailer holds no complete SHA256.");
                        return false;
                    }
                    // Compares byte by byte and reports the first differing index; extra bytes in
                    // a longer stored hash are ignored.
                    for (int i = 0; i < sha256.Hash.Length; ++i)
                    {
                        if (sha256.Hash[i] != m_file_info.sha256[i])
                        {
                            Console.WriteLine($"Hash mismatch at {i}");
                            return false;
                        }
                    }
                    Console.WriteLine("SHA256 passed");
                }

                // RSA
                // We have to feed the entire freaking file to be signed as the data to be signed includes the header.
                // I spent a day trying to figure out how to get around this, but there is just no way to feed in the
                // image and have it sign the complete file.
                using (RSA rsa = new RSACng())
                {
                    // Loads the public signing key from the XML string below; only the modulus and
                    // exponent are present.
                    rsa.FromXmlString(sign_public_key_xml);
                    try
                    {
                        // Hashes the same protected region with SHA-256 and checks it against the
                        // RSA2048_PSS TLV bytes using PSS padding. A null signature array throws
                        // and is caught below.
                        if (rsa.VerifyData(release_file_bytes, 0, protected_image_size, m_file_info.rsa2048_hash_out, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                        {
                            Console.WriteLine("Signture passed verification.");
                        }
                        else
                        {
                            Console.WriteLine("Signture failed verification.");
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("EXCEPTION when decrypting the AES key: " + e.Message);
                        return false;
                    }
                }
            }
            // Reached only when both the hash and the signature checks passed.
            return true;
        }

        /// <summary>
        /// Returns a read-only view of just the image bytes, not a copy. It needs Process to have
        /// filled release_file_bytes; with the buffer still null, the MemoryStream constructor
        /// throws.
        /// </summary>
        public MemoryStream ImageStream()
        {
            return new MemoryStream(release_file_bytes, (int)m_file_info.header_size, (int)m_file_info.image_size, false);
        }
        // This routine takes a file and creates an object containing all the data the file conveys.
        static public McubootInfo GetFileInfo(Stream mcuboot_filestream, string filename = "")
        {
            McubootInfo retVal = new McubootInfo();
            retVal.file_name = filename;

            // Set the stream to the beginning
            mcuboot_filestream.Position = 0;

            // Read the header
            byte[] data = new byte[32];
            // Header layout, all read by BitConverter: magic at 0, load address 4, header size 8,
            // protected TLV size 10, image size 12, flags 16, version major 20, minor 21, revision
            // 22, build 24. Bytes 28 to 31 are not read.
            int count = mcuboot_filestream.Read(data, 0, 32);

            if (count != 32)
            {
                Console.WriteLine($"Failed to read image header. {count}");
                return null;
            }

            UInt32 ih_magic;
            ih_magic = BitConverter.ToUInt32(data, 0);

            if (ih_magic != HEADER_MAGIC)
            {
                Console.WriteLine($"Header magic value mismatch. {ih_magic:X}");
                return null;
            }

            UInt32 ih_load_addr;
            UInt16 ih_hdr_size;
            UInt16 ih_protect_tlv_size;
            UInt32 ih_img_size;
            UInt32 ih_flags;
            byte ih_ver_major;
            byte ih_ver_minor;
            UInt16 ih_ver_revision;
            UInt32 ih_ver_build_num;

            ih_load_addr = BitConverter.ToUInt32(data, 4);
            ih_hdr_size = BitConverter.ToUInt16(data, 8);
            ih_protect_tlv_size = BitConverter.ToUInt16(data, 10);
            ih_img_size = BitConverter.ToUInt32(data, 12);
            ih_flags = BitConverter.ToUInt32(data, 16);
            ih_ver_major = data[20];
            ih_ver_minor = data[21];
            ih_ver_revision = BitConverter.ToUInt16(data, 22);
            ih_ver_build_num = BitConverter.ToUInt32(data, 24);
            Console.WriteLine($"ih_prot_tlv_size[{ih_protect_tlv_size}] ih_img_size[{ih_img_size}] ih_hdr_size[{ih_hdr_size}] ih_flags[0X{ih_flags:x}]");

            retVal.header_size = ih_hdr_size;
            retVal.image_size = ih_img_size;
            retVal.load_address = ih_load_addr;
            retVal.version_major = ih_ver_major;
            retVal.version_minor = ih_ver_minor;
            retVal.version_revision = ih_ver_revision;
            retVal.version_build_num = ih_ver_build_num;
            retVal.protected_tlv_length = ih_protect_tlv_size;
            // Flag bit 0x4 marks AES-128 and 0x8 marks AES-256. Flags 0xC would set both, and
            // Process only checks that either one is set.
            retVal.encrypted_aes128 = ( ih_flags & 4 ) == 4;
            retVal.encrypted_aes256 = ( ih_flags & 8 ) == 8;
            // Default type, used when no image type TLV is present or its value is not recognised.
            retVal.image_type = McubootInfo.ImageType.DSP_LOADER_FILE;
            // This assumes that the signed image is the same as the image data.
            // This may or may not be correct based on future upgrades
            UInt32 tlv_start_address = ih_hdr_size + ih_img_size;

            if ( retVal.encrypted_aes128 )
                Console.WriteLine("FILE IS ENCRYPTED AES128!!");

            if ( retVal.encrypted_aes256 )
                Console.WriteLine("FILE IS ENCRYPTED AES256!!");

            Console.WriteLine($"TLV Start address: 0x{tlv_start_address:X}");
            mcuboot_filestream.Seek(tlv_start_address, SeekOrigin.Begin);
            byte[] trailer_magic = new byte[4];

            // A zero protected size in the header means the unprotected info word is expected
            // directly at tlv_start_address.
            if (retVal.protected_tlv_length > 0)
            {
                // Read trailer info
                mcuboot_filestream.Read(trailer_magic, 0, 4);
                if (BitConverter.ToUInt16(trailer_magic, 0) == TRAILER_PROTECTED_MAGIC)
                {
                    UInt16 trailer_protected_length = BitConverter.ToUInt16(trailer_magic, 2);
                    // Rewinds so the read below takes the whole protected area, including its
                    // 4-byte info word. That is why the entry loop starts at index 4, and why the
                    // stream ends at the unprotected area afterwards.
                    mcuboot_filestream.Seek(tlv_start_address, SeekOrigin.Begin);
                    byte[] protected_data = new byte[trailer_protected_length];

                    mcuboot_filestream.Read(protected_data, 0, trailer_protected_length);

                    byte tag;
                    UInt16 tag_length;
                    // Each entry is a tag byte, one byte the parser skips, a 16-bit length, then
                    // that many value bytes. The index moves by 4 plus the length per entry.
                    for (int i = 4; i < trailer_protected_length;)
                    {
                        tag = protected_data[i];
                        tag_length = BitConverter.ToUInt16(protected_data, i + 2);
                        i += 4;
                        switch (tag)
                        {
                            case IMAGE_TLV_IMAGE_NAME:
                                // This is a UTF8 string
                                retVal.image_name = Encoding.UTF8.GetString(protected_data, i, tag_length);
                                Console.WriteLine($"TLV firmware name: {retVal.image_name}");
                                break;
                            case IMAGE_TLV_IMAGE_TYPE:
                                UInt32 image_type;
                                // Decodes the value with the Utility helper. If it reports
                                // failure, the type falls back to DSP_LOADER_FILE.
                                if (Utility.ConvertByteArrayToUInt(protected_data, (UInt32)i, tag_length, out image_type))
                                {
                                    switch (image_type)
                                    {
                                        case 2:
                                            retVal.image_type = McubootInfo.ImageType.FILESYSTEM;
                                            break;
                                        case 1:
                                            retVal.image_type = McubootInfo.ImageType.DSP_LOADER_FILE;
                                            break;
                                        case 3:
                                            retVal.image_type = McubootInfo.ImageType.RELEASE;
                                            break;
                                        default:
                                            Console.WriteLine($"Defaulting image type. Unknown value of {image_type}");
                                            retVal.image_type = McubootInfo.ImageType.DSP_LOADER_FILE;
                                            break;
                                    }
                                }
                                else
                                {
                                    Console.WriteLine($"Failed to parse TLV for image type. Forcing to DSP Loader. {tag_length}");
                                    retVal.image_type = McubootInfo.ImageType.DSP_LOADER_FILE;
                                }
                                Console.WriteLine($"TLV image type: {retVal.image_type}");
                                break;
                            case IMAGE_TLV_FILESYSTEM_BLOCK_COUNT:
                                UInt32 block_count;
                                // A failed conversion stores 0 and logs the first four value
                                // bytes.
                                if (Utility.ConvertByteArrayToUInt(protected_data, (UInt32)i, tag_length, out block_count))
                                {
                                    retVal.fs_block_count = block_count;
                                    Console.WriteLine($"TLV filesystem block count: {retVal.fs_block_count}");
                                }
                                else
                                {
                                    retVal.fs_block_count = 0;
                                    Console.WriteLine($"Failed to convert block count [0x{protected_data[i]}, 0x{protected_data[i+1]}, 0x{protected_data[i+2]}, 0x{protected_data[i+3]}]");
                                }
                                break;
                            default:
                                Console.WriteLine($"Prot: Unknown TLV type {tag:X} with length {tag_length}");
                                break;
                        }
                        i += tag_length;
                    }
                }
            }

            // Read unprotected trailer magic
            mcuboot_filestream.Read(trailer_magic, 0, 4);
            UInt16 unprot_trailer_magic = BitConverter.ToUInt16(trailer_magic, 0);
            if (unprot_trailer_magic != TRAILER_UNPROTECTED_MAGIC)
            {
                Console.WriteLine($"Failed unproc magic. {unprot_trailer_magic}");
                return null;
            }
            UInt16 unprot_trailer_length = BitConverter.ToUInt16(trailer_magic, 2);
            // The length includes this 4-byte info word. Raising anything below 4 to 4 keeps the
            // subtraction from wrapping, and leaves zero entry bytes. For example, 0x150 gives 332
            // bytes of entries.
            if (unprot_trailer_length < 4)
            {
                Console.WriteLine($"Not enough unprotected tlv bytes.{unprot_trailer_length}");
                unprot_trailer_length = 4;
            }
            unprot_trailer_length -= 4;
            byte[] unprot_trailer_data = new byte[unprot_trailer_length];
            mcuboot_filestream.Read(unprot_trailer_data, 0, unprot_trailer_length);
            {
                // Same entry layout as the protected loop, but the buffer starts at the first
                // entry, so the index starts at 0. A repeated tag overwrites the earlier value.
                for (int i = 0; i < unprot_trailer_length;)
                {
                    byte tag = unprot_trailer_data[i];
                    UInt16 tag_length = BitConverter.ToUInt16(unprot_trailer_data, i + 2);
                    i += 4;
                    switch (tag)
                    {
                        case (byte)IMAGE_TLV_SHA256:
                            // Each recognised tag copies its value into a new array sized by that
                            // entry's own length, so sizes are not checked here; Process checks
                            // the hash length later.
                            retVal.sha256 = new byte[tag_length];
                            for (int k = 0; k < tag_length; ++k)
                            {
                                retVal.sha256[k] = unprot_trailer_data[i + k];
                            }
                            Console.WriteLine($"Unprot: SHA256[{tag_length} bytes] {BitConverter.ToString(retVal.sha256).Replace('-',' ')}");
                            break;
                        case (byte)IMAGE_TLV_ENC_RSA2048:
                            // The wrapped AES key that Process decrypts with RSA-OAEP before
                            // decrypting the image.
                            retVal.aes_wrapped_key = new byte[tag_length];
                            for (int k = 0; k < tag_length; ++k)
                            {
                                retVal.aes_wrapped_key[k] = unprot_trailer_data[i + k];
                            }
                            Console.WriteLine($"Unprot: RSA KEY[{tag_length} bytes] {BitConverter.ToString(retVal.aes_wrapped_key).Replace('-', ' ')}");
                            break;
                        case (byte)IMAGE_TLV_KEYHASH:
                            retVal.public_key_hash = new byte[tag_length];
                            for (int k = 0; k < tag_length; ++k)
                            {
                                retVal.public_key_hash[k] = unprot_trailer_data[i + k];
                            }
                            Console.WriteLine($"Unprot: Public Hash Key[{tag_length} bytes] {BitConverter.ToString(retVal.public_key_hash).Replace('-', ' ')}");
                            break;
                        case (byte)IMAGE_TLV_RSA2048_PSS:
                            // The RSA-PSS signature that Process verifies over the protected
                            // region.
                            retVal.rsa2048_hash_out = new byte[tag_length];
                            for (int k = 0; k < tag_length; ++k)
                            {
                                retVal.rsa2048_hash_out[k] = unprot_trailer_data[i + k];
                            }
                            Console.WriteLine($"Unprot: RSA Hash Out[{tag_length} bytes] {BitConverter.ToString(retVal.rsa2048_hash_out).Replace('-', ' ')}");
                            break;
                        default:
                            Console.WriteLine($"Unprot: Unknown TLV type 0x{tag:X} with length {tag_length}");
                            break;
                    }
                    i += tag_length;
                }
            }

            // Logs the summary from McubootInfo.ToString.
            Console.WriteLine($"{retVal}");

            return retVal;
        }

        /// <summary>
        /// XML key strings in the RSAKeyValue format that RSA.FromXmlString accepts: the first is
        /// used to unwrap the AES key, the second to verify signatures.
        /// </summary>
        static string encrypt_private_key_xml = "<RSAKeyValue>RSA_PRIVATE_KEY_PLACEHOLDER</RSAKeyValue>";
        static string sign_public_key_xml = "<RSAKeyValue><Modulus>tCYUST0WEzptnISpi2oQIGHvSASkSyTzADKsIuAwJ3AY5VXIuAU0A7D4pZbSSFjvcLAJ2+NYYu+ZYwGyicSz9p5iv03CitDJTUOj2OUd7GJjCOIgpfx40D50yKQbNq179QauTVGbQM4wT2zq+el06gbunOQUaCC5PecRFIslo/9MivNT7ms+7zTNaj9iaMD/eEyww+aWYfwfGPF6guKPNagrhhakRvusfkHbAgWRbd/B3hOVnPmeXnK6pyWT+9zoq4ZFiEct7e7ul57OXZsEBEB8y3w9LHSrpMxko1yVPdSi3JKyyBjL+QA5gY+PQMLfmSmsisI72KTyra90wBHHmQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
    #region Mcuboot Image Parsing

    /// <summary>
    /// Metadata for a firmware image, filled in field by field from outside this class.
    /// </summary>
    public class McubootInfo
    {
        /// <summary>
        /// RESERVED means no known type: it is what Clear sets and what Mcuboot.ImageType returns
        /// when parsing failed. The parser itself only assigns the other three values.
        /// </summary>
        public enum ImageType { RESERVED, DSP_LOADER_FILE, FILESYSTEM, RELEASE};
        public string file_name;
        /// <summary>
        /// Image size and header size are stored as 32-bit values, but Process casts them to int
        /// for offsets into its buffer.
        /// </summary>
        public uint image_size;
        public uint load_address;
        public byte version_major;
        public byte version_minor;
        public ushort version_revision;
        public uint version_build_num;
        public uint header_size;
        /// <summary>
        /// Size of the protected TLV area, taken from the header. Process adds it to header and
        /// image size to find the end of the hashed and signed region.
        /// </summary>
        public ushort protected_tlv_length;
        public bool encrypted_aes256;
        public bool encrypted_aes128;
        public string image_name;
        public ImageType image_type;
        /// <summary>
        /// Held as ulong, although the parser only ever stores a 32-bit value or 0.
        /// </summary>
        public ulong fs_block_count;
        /// <summary>
        /// Each array is null until its TLV is found, and its length is whatever the TLV declared.
        /// </summary>
        public byte[] sha256;
        public byte[] aes_wrapped_key;
        public byte[] public_key_hash;
        public byte[] rsa2048_hash_out;
        /// <summary>
        /// The parser in Mcuboot never sets this.
        /// </summary>
        public FileInfo FileInfo {get; set;}

        public McubootInfo() { }

        /// <summary>
        /// Resets all fields except FileInfo. Hash and key arrays become null, not empty.
        /// </summary>
        public void Clear()
        {
            file_name = "";
            image_size = 0;
            load_address = 0;
            version_major = 0;
            version_minor = 0;
            version_revision = 0;
            version_build_num = 0;
            header_size = 0;
            protected_tlv_length = 0;
            encrypted_aes256 = false;
            encrypted_aes128 = false;
            image_name = "";
            image_type = ImageType.RESERVED;
            fs_block_count = 0;
            sha256 = null;
            aes_wrapped_key = null;
            public_key_hash = null;
            rsa2048_hash_out = null;
        }

        /// <summary>
        /// Load address is printed as uppercase hex without padding: 65536 gives "0x10000". Version
        /// 1, 2, 3 with build 45 gives "1.2.3(Build 45)". Hashes, keys and flags are not printed.
        /// </summary>
        public override string ToString()
        {
            return "\r\nImage Name  - " + image_name + "\r\n  Filename  - " + file_name + "\r\n" +
                string.Format("  Load addr - 0x{0:X}\r\n", load_address) +
                string.Format("  Size      - {0} bytes\r\n", image_size) +
                string.Format("  Version   - {0}.{1}.{2}(Build {3})", version_major, version_minor, version_revision, version_build_num);
        }
    }

    #endregion Mcuboot Image Parsing
}
