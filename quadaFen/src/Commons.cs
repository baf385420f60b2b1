/*
 * Holds shared status codes, buffer size and file format version, and derives the AES key
 * (SHA-256, 32 bytes) and IV (MD5, cut to the block size) from a password.
 */
using System.Security.Cryptography;
using System.Linq;

namespace quadaFen
{
    public class Commons
    {
        public const int STATUS_CREATED = 0;
        public const int STATUS_INPROGRESS = 1;
        public const int STATUS_ERROR = 2;
        public const int STATUS_DONE = 3;

        public const int BUFFER_SIZE = 4096;
        public const uint ENCRYPTOR_VERSION = 0x01;

        public static byte[] generateKey(string password)
        {
            return SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
        }

        public static byte[] generateIV(string password, int blockSize)
        {
            // The derivation has no random input, so decryption rebuilds the same IV from the same
            // password; AES's 16-byte block takes all 16 MD5 bytes.
            return MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(password)).Take(blockSize).ToArray<byte>();
        }
    }
}
