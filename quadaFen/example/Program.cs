/*
 * Runs the library's jobs from the command line:
 *   encrypt <input> <output> <password>
 *   decrypt <input> <output> <password>
 */
using System;

namespace quadaFen
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4 || (args[0] != "encrypt" && args[0] != "decrypt"))
            {
                Console.WriteLine("Usage: encrypt|decrypt <input> <output> <password>");
                return 1;
            }

            // As the program reads a worker's error: whatever a job throws is shown as its error.
            try
            {
                return args[0] == "encrypt" ? Encrypt(args[1], args[2], args[3]) : Decrypt(args[1], args[2], args[3]);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return 1;
            }
        }

        private static int Encrypt(string inputFile, string outputFile, string password)
        {
            // As the program joins them: the MD5 sum first, then the encryptor built from it.
            FileVerificator verificator = new FileVerificator(inputFile);
            verificator.CalculateMD5();
            if (verificator.Status == Commons.STATUS_ERROR)
            {
                Console.WriteLine("Error: " + verificator.ErrorMessage);
                return 1;
            }

            FileEncryptor encryptor = new FileEncryptor(inputFile, outputFile, password, verificator.MD5Sum);
            encryptor.Encrypt();
            if (encryptor.Status != Commons.STATUS_DONE)
            {
                Console.WriteLine("Error: " + encryptor.ErrorMessage);
                return 1;
            }

            Console.WriteLine("Encryption done.");
            return 0;
        }

        private static int Decrypt(string inputFile, string outputFile, string password)
        {
            FileDecryptor decryptor = new FileDecryptor(inputFile, outputFile, password);
            decryptor.Decrypt();
            if (decryptor.Status != Commons.STATUS_DONE)
            {
                Console.WriteLine("Error: " + decryptor.ErrorMessage);
                return 1;
            }

            Console.WriteLine("Decryption done.");

            FileVerificator verificator = new FileVerificator(outputFile);
            verificator.CalculateMD5();
            bool matches = verificator.Check(decryptor.MD5sum);
            Console.WriteLine(matches ? "MD5 check: matches." : "MD5 check: does not match.");
            return matches ? 0 : 1;
        }
    }
}
