/*
 * Decrypts a file written by FileEncryptor on a BackgroundWorker thread. It checks the arguments,
 * then reads a 28-byte header holding the version, original size and MD5. It then streams the
 * AES-CBC ciphertext through a CryptoStream into the output file. Status, ErrorMessage and the
 * byte counters change as it runs and are read from outside, and failures are recorded there
 * rather than thrown. RunWorkerAsync runs Decrypt through DoWork, or Decrypt can be called
 * directly.
 */
using System.IO;
using System;
using System.ComponentModel;
using System.Security.Cryptography;

namespace quadaFen
{
    public class FileDecryptor: BackgroundWorker
    {
        private const uint ENCRYPTOR_VERSION = 0x01;

        private string _inputFile;
        private string _outputFile;
        private string _password;

        public int Status { get; set; } = Commons.STATUS_CREATED;
        public string ErrorMessage { get; set; }
        public long TotalReadBytes { get; set; } = 0;
        public long FileSize { get; set; }
        public byte[] MD5sum { get; set; }

        public FileDecryptor(string inputFile, string outputFile, string password)
        {
            this._inputFile = inputFile;
            this._outputFile = outputFile;
            this._password = password;

            this.Status = Commons.STATUS_CREATED;
            this.TotalReadBytes = 0;

            this.WorkerReportsProgress = true;

            this.DoWork += (s, e) => this.Decrypt();
        }

        public void Decrypt()
        {
            this.Status = Commons.STATUS_INPROGRESS;

            // Only empty strings are caught here; a null input path falls through to File.Exists,
            // which returns false and gives the "does not exists" error.
            if(this._inputFile == "")
            {
                this.Status = Commons.STATUS_ERROR;
                this.ErrorMessage = "Empty input file";
                return;
            }

            if (this._outputFile == "")
            {
                this.Status = Commons.STATUS_ERROR;
                this.ErrorMessage = "Empty output file";
                return;
            }

            if (this._password == "")
            {
                this.Status = Commons.STATUS_ERROR;
                this.ErrorMessage = "Empty password";
                return;
            }

            if(!File.Exists(this._inputFile))
            {
                this.Status = Commons.STATUS_ERROR;
                this.ErrorMessage = "Input file does not exists";
                return;
            }

            FileStream fileStreamOutput = null;
            // The input is opened before the try so finally can always close it; the output stream
            // stays null until the version check passes.
            FileStream fileStreamInput = new FileStream(this._inputFile, FileMode.Open);
            try
            {
                /*
                 * File Format
                 * 
                 * Version (4 bytes)
                 * file size (8 bytes)
                 * MD5 (16 bytes)
                 * data
                 * 
                 */

                //Check version
                byte[] versionBuffer = new byte[4];
                fileStreamInput.Read(versionBuffer, 0, 4);
                uint version = BitConverter.ToUInt32(versionBuffer, 0);

                if(version != Commons.ENCRYPTOR_VERSION)
                {
                    this.Status = Commons.STATUS_ERROR;
                    this.ErrorMessage = "Incorrect encryption file version";
                    // Returning inside the try still runs finally; fileStreamOutput is null here,
                    // so ?. skips it, and no output file is created or truncated for a wrong
                    // version.
                    return;
                }

                fileStreamOutput = new FileStream(this._outputFile, FileMode.Create);

                //Read the original size of the file
                byte[] sizeBuffer = new byte[8];
                fileStreamInput.Read(sizeBuffer, 0, 8);
                // This is the original plaintext length; with PKCS7 the stored ciphertext is
                // longer, e.g. 4096 plaintext bytes follow the header as 4112 ciphertext bytes.
                this.FileSize = BitConverter.ToInt64(sizeBuffer, 0);

                // Read md5sum
                this.MD5sum = new byte[16];
                // The MD5 is only kept for the caller to compare against a freshly computed hash;
                // nothing here checks the decrypted data against it.
                fileStreamInput.Read(this.MD5sum, 0, 16);

                AesCryptoServiceProvider cryptoProvider = new AesCryptoServiceProvider();
                cryptoProvider.Key = Commons.generateKey(this._password);
                // This uses the same derivation as FileEncryptor: a BlockSize of 128 bits asks for
                // a 16-byte IV, so another password gives a different key and IV.
                cryptoProvider.IV = Commons.generateIV(this._password, cryptoProvider.BlockSize / 8);
                cryptoProvider.Mode = CipherMode.CBC;
                cryptoProvider.Padding = PaddingMode.PKCS7;

                ICryptoTransform cryptoTransform = cryptoProvider.CreateDecryptor();
                // The CryptoStream reads from the input's current position, which is just past the
                // 28-byte header.
                CryptoStream cryptoStreamInput = new CryptoStream(fileStreamInput, cryptoTransform, CryptoStreamMode.Read);

                byte[] readBuffer = new byte[Commons.BUFFER_SIZE];
                int readedBytes;
                do
                {

                    readBuffer = new byte[Commons.BUFFER_SIZE];

                    // Read returns decrypted bytes with the padding removed; with a wrong key the
                    // padding check on the last block typically throws a CryptographicException,
                    // which lands in the catch.
                    readedBytes = cryptoStreamInput.Read(readBuffer, 0, readBuffer.Length);

                    // This counts plaintext bytes, so it ends equal to FileSize when the file
                    // decrypts correctly.
                    this.TotalReadBytes += readedBytes;

                    // The last pass reads 0 bytes, writes nothing and still reports progress
                    // before the loop ends.
                    fileStreamOutput.Write(readBuffer, 0, readedBytes);

                    // The percentage is always 0; TotalReadBytes and FileSize carry the actual
                    // progress.
                    this.ReportProgress(0);

                } while (readedBytes != 0);

                cryptoStreamInput.Close();

                this.Status = Commons.STATUS_DONE;
            }
            catch(Exception e)
            {
                this.Status = Commons.STATUS_ERROR;
                this.ErrorMessage = e.Message;
            }
            finally
            {
                // Flush before Close pushes buffered plaintext to disk; the input is closed last
                // on every path.
                fileStreamOutput?.Flush();
                fileStreamOutput?.Close();
                fileStreamInput.Close();
            }
            
        }
    }
}
