/*
 * Adds string and byte-array extension methods that encrypt and decrypt with Rijndael, using a
 * 32-byte key and a 16-byte IV. Both are derived by PBKDF2 through Rfc2898DeriveBytes from the
 * password and a fixed salt. The string form returns base64 behind a one-character marker that
 * records whether the UTF-8 text was deflate-compressed first. The byte form pads to a multiple of
 * 256 bytes and prefixes a four-byte length so decryption can trim back to the original size. Both
 * forms catch exceptions thrown during the cipher work and return null instead.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Pegasus.HMRCRest
{
    static class Cryptography
    {
        /// <summary>
        /// Strings of at least this many characters are compressed before encryption, so a
        /// 999-character input gets the "#" marker and a 1000-character input gets "¬".
        /// </summary>
        private const int CompressionThreshold = 1000;
        private const string CompressedDataPrefix = "¬";
        private const string NonCompressedDataPrefix = "#";

        public static string Encrypt(this string data, string password)
        {
            return Crypt(data, password, true);
        }

        public static string Decrypt(this string data, string password)
        {
            return Crypt(data, password, false);
        }

        private static string Crypt(string source, string password, bool encrypt)
        {
            // A null source returns null before any key derivation takes place.
            if (source == null) { return null; }

            // Salt placeholder
            byte[] salt = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d, 0x0e };

            // The key and IV come from different password strings, the IV's being wrapped in
            // asterisks, over the same salt. The same password therefore always yields the same
            // key and IV, and identical inputs encrypt to identical output.
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, salt);
            Rfc2898DeriveBytes initVec = new Rfc2898DeriveBytes("*" + password + "*", salt);

            // Only exceptions raised inside this block become null; those from the key derivation
            // above propagate to the caller.
            try
            {
                if (encrypt)
                {
                    // Setup the streams.
                    using (RijndaelManaged cryptography = new RijndaelManaged { Padding = PaddingMode.Zeros, Key = key.GetBytes(32), IV = initVec.GetBytes(16) })
                    {
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            using (CryptoStream encStream = new CryptoStream(memStream, cryptography.CreateEncryptor(), CryptoStreamMode.Write))
                            {
                                // Determine if we should compress the results
                                bool doCompress = source.Length >= CompressionThreshold;

                                // Get the source as a byte array depending on whether we are compressing source, or not
                                byte[] sourceBytes = doCompress ? source.ToCompressedByteArray() : Encoding.UTF8.GetBytes(source);

                                // Encrypt it all
                                encStream.Write(sourceBytes, 0, sourceBytes.Length);
                                // Writes the zero-padded last block; it has to run before
                                // memStream is read, or the final partial block would be missing
                                // from the output.
                                encStream.FlushFinalBlock();

                                // GetBuffer can be longer than the data written, so
                                // memStream.Length bounds the encoding. For example, 5 bytes of
                                // UTF-8 fill one 16-byte block, which encodes to 24 base64
                                // characters plus the marker.
                                return (doCompress ? CompressedDataPrefix : NonCompressedDataPrefix) + Convert.ToBase64String(memStream.GetBuffer(), 0, (int)memStream.Length);
                            }
                        }
                    }
                }
                else
                {
                    using (RijndaelManaged cryptography = new RijndaelManaged { Padding = PaddingMode.Zeros, Key = key.GetBytes(32), IV = initVec.GetBytes(16) })
                    {
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            using (CryptoStream decStream = new CryptoStream(memStream, cryptography.CreateDecryptor(), CryptoStreamMode.Write))
                            {
                                // Substring(1) below drops the first character whatever it is, so
                                // a string without either marker still loses its first character.
                                bool hasCompressed = source.StartsWith(CompressedDataPrefix);

                                byte[] sourceBytes = Convert.FromBase64String(source.Substring(1));

                                decStream.Write(sourceBytes, 0, sourceBytes.Length);
                                decStream.Flush();

                                // Zero padding leaves NUL bytes after the text, and every NUL is
                                // removed, including any the original text contained.
                                return hasCompressed ? memStream.ToArray().ToUncompressedString().Replace("\0", string.Empty) :
                                                         Encoding.UTF8.GetString(memStream.ToArray()).Replace("\0", string.Empty);
                            }
                        }
                    }
                }
            }
            catch { return null; }
        }

        public static byte[] Encrypt(this byte[] data, string password)
        {
            return data is null ? null : Crypt(data, password, true);
        }

        public static byte[] Decrypt(this byte[] data, string password)
        {
            return data is null ? null : Crypt(data, password, false);
        }

        /// <summary>
        /// The output layout is four length bytes from BitConverter, followed by ciphertext rounded
        /// up to a multiple of 256 bytes. Decryption reads the length low byte first, which matches
        /// BitConverter on little-endian machines.
        /// </summary>
        private static byte[] Crypt(byte[] sourceBytes, string password, bool encrypt)
        {

            // Salt placeholder
            byte[] salt = { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d, 0x0e };

            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, salt);
            Rfc2898DeriveBytes initVec = new Rfc2898DeriveBytes("*" + password + "*", salt);

            try
            {
                if (encrypt)
                {
                    // Setup the streams.
                    using (RijndaelManaged cryptography = new RijndaelManaged { Padding = PaddingMode.Zeros, Key = key.GetBytes(32), IV = initVec.GetBytes(16) })
                    {
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            using (CryptoStream encStream = new CryptoStream(memStream, cryptography.CreateEncryptor(), CryptoStreamMode.Write))
                            {
                                encStream.Write(sourceBytes, 0, sourceBytes.Length);

                                // For a 300-byte input, 300 % 256 = 44 and 256 - 44 = 212 zero
                                // bytes are added, giving 512. For 512 bytes, the outer % 256
                                // turns 256 into 0, so nothing is added.
                                int emptyBytes = (256 - (sourceBytes.Length % 256)) % 256;
                                if (0 < emptyBytes)
                                {
                                    for (int i = 0; i < emptyBytes; i++)
                                    {
                                        encStream.WriteByte(0);
                                    }
                                }

                                // The total written is already a multiple of 256, and so of the
                                // 16-byte block, so zero padding adds no further bytes.
                                encStream.FlushFinalBlock();

                                // Recomputes the padded size the same way: 300 bytes gives
                                // ceil(1.171875) × 256 = 512. An empty input gives 0, so the
                                // result is just the four length bytes.
                                int desiredLength = (int)Math.Ceiling(sourceBytes.Length / 256.0) * 256;

                                byte[] cipherBytes = new byte[desiredLength + 4];

                                // Storing the original length lets decryption drop the zero fill
                                // added above.
                                Array.Copy(BitConverter.GetBytes(sourceBytes.Length), 0, cipherBytes, 0, 4);
                                Array.Copy(memStream.GetBuffer(), 0, cipherBytes, 4, desiredLength);
                                return cipherBytes;
                            }
                        }
                    }
                }
                else
                {
                    using (RijndaelManaged cryptography = new RijndaelManaged { Padding = PaddingMode.Zeros, Key = key.GetBytes(32), IV = initVec.GetBytes(16) })
                    {
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            using (CryptoStream decStream = new CryptoStream(memStream, cryptography.CreateDecryptor(), CryptoStreamMode.Write))
                            {
                                // Normally a multiple of 256 already, in which case nothing is
                                // appended; otherwise, for example, 100 bytes get 156 zeros to
                                // reach the next multiple.
                                int size = sourceBytes.Length - 4;
                                // Rebuilds the stored length low byte first, so bytes 44, 1, 0, 0
                                // give 44 + 256 = 300. An input shorter than four bytes fails here
                                // and comes back as null through the catch.
                                int decryptedByteCount = sourceBytes[0] +
                                                         sourceBytes[1] * 256 +
                                                         sourceBytes[2] * 256 * 256 +
                                                         sourceBytes[3] * 256 * 256 * 256;

                                decStream.Write(sourceBytes, 4, sourceBytes.Length - 4);

                                int emptyBytes = (256 - (size % 256)) % 256;
                                if (0 < emptyBytes)
                                {
                                    for (int i = 0; i < emptyBytes; i++)
                                    {
                                        decStream.WriteByte(0);
                                    }
                                }

                                decStream.FlushFinalBlock();

                                // Copies exactly the stored count from the start of the buffer,
                                // for example 300 of the 512 decrypted bytes, so the zero fill is
                                // discarded.
                                byte[] clearBytes = new byte[decryptedByteCount];
                                Array.Copy(memStream.GetBuffer(), clearBytes, decryptedByteCount);
                                return clearBytes;
                            }
                        }
                    }
                }
            }
            catch { return null; }
        }

        ///<summary>Converts a string into a deflate compressed byte array.</summary> 
        ///<param name="source">The source string to convert and compress.</param> 
        ///<returns>Returns a compressed byte array.</returns>
        private static byte[] ToCompressedByteArray(this string source)
        {
            using (MemoryStream sourceStream = new MemoryStream(Encoding.UTF8.GetBytes(source)))
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    // leaveOpen is true so that memStream can still be read after this stream is
                    // disposed; disposal at the end of this block writes the compressed tail, so
                    // ToArray must come after it.
                    using (DeflateStream compression = new DeflateStream(memStream, CompressionMode.Compress, true))
                    {
                        sourceStream.WriteTo(compression);
                    }

                    return memStream.ToArray();
                }
            }
        }

        ///<summary>Takes a deflate compressed byte array and converts it into an uncompressed string.</summary> 
        ///<param name="compressedBytes">The compressed byte array to uncompress.</param> 
        ///<returns>Returns the uncompressed data as a string.</returns>
        private static string ToUncompressedString(this byte[] compressedBytes)
        {
            using (MemoryStream byteStreams = new MemoryStream(compressedBytes))
            {
                using (DeflateStream decompression = new DeflateStream(byteStreams, CompressionMode.Decompress))
                {
                    // Reads the decompressed bytes as UTF-8, the encoding the compressor used when
                    // it turned the text into bytes.
                    using (StreamReader textStreams = new StreamReader(decompression))
                    {
                        return textStreams.ReadToEnd();
                    }
                }
            }
        }
    }
}
