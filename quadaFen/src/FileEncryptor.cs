/*
 * Encrypts a file on a BackgroundWorker thread into the format FileDecryptor reads. That format is
 * a header of version (4 bytes), original length (8 bytes) and the caller's MD5, then the
 * AES-CBC/PKCS7 ciphertext of the whole file. Key and IV come from the password through Commons,
 * so decrypting with the same password reproduces them. Argument errors are thrown, while I/O and
 * crypto errors are caught into Status and ErrorMessage.
 */
using System.IO;
using System;
using System.ComponentModel;
using System.Security.Cryptography;

namespace quadaFen
{
    public class FileEncryptor: BackgroundWorker
    {
        private string _inputFile;
        private string _outputFile;
        private string _password;
        /// <summary>
        /// These bytes are written verbatim into the header; FileDecryptor reads exactly 16 bytes
        /// back, so the format only lines up for a 16-byte MD5.
        /// </summary>
        private byte[] _md5sum;

        public int Status { get; set; } = Commons.STATUS_CREATED;
        public string ErrorMessage { get; set; }
        public long TotalReadBytes { get; set; }
        public long FileSize { get; set; }

        public FileEncryptor(string inputFile, string outputFile, string password, byte[] md5sum)
        {
            this._inputFile = inputFile;
            this._outputFile = outputFile;
            this._password = password;
            this._md5sum = md5sum;

            this.Status = Commons.STATUS_CREATED;
            this.TotalReadBytes = 0;

            this.WorkerReportsProgress = true;

            this.DoWork += (s, e) => this.Encrypt();
        }

        public void Encrypt()
        {

            this.Status = Commons.STATUS_INPROGRESS;

            // Validate errors
            if (this._inputFile == "")
            {
                this.Status = Commons.STATUS_ERROR;
                // These throws happen before any stream opens, so ErrorMessage stays unset; under
                // RunWorkerAsync the exception reaches RunWorkerCompleted as e.Error.
                throw new Exception("Empty input file");
            }

            if (this._outputFile == "")
            {
                this.Status = Commons.STATUS_ERROR;
                throw new Exception("Empty output file");
            }

            if (this._password == "")
            {
                this.Status = Commons.STATUS_ERROR;
                throw new Exception("Empty password");
            }

            // Start encryption
            FileInfo inputFileInfo = new FileInfo(this._inputFile);
            // FileInfo.Length throws if the file is missing; this runs outside the try, so that
            // exception also propagates.
            this.FileSize = inputFileInfo.Length;

            FileStream fileStreamOutput = null;
            // The input is opened before the try so finally can close it even when creating the
            // output file fails.
            FileStream fileStreamInput = new FileStream(this._inputFile, FileMode.Open);
            
            int readedBytes;
            byte[] readBuffer = new byte[Commons.BUFFER_SIZE];

            try
            {
                fileStreamOutput = new FileStream(this._outputFile, FileMode.Create);
                fileStreamOutput.Write(BitConverter.GetBytes(Commons.ENCRYPTOR_VERSION), 0, 4);
                // The size is taken from FileInfo rather than from counting reads, so it is known
                // before any data is written.
                fileStreamOutput.Write(BitConverter.GetBytes(inputFileInfo.Length), 0, 8);
                fileStreamOutput.Write(this._md5sum, 0, this._md5sum.Length);

                AesCryptoServiceProvider cryptoProvider = new AesCryptoServiceProvider();
                cryptoProvider.Key = Commons.generateKey(this._password);
                cryptoProvider.IV = Commons.generateIV(this._password, cryptoProvider.BlockSize / 8);
                cryptoProvider.Mode = CipherMode.CBC;
                cryptoProvider.Padding = PaddingMode.PKCS7;

                ICryptoTransform cryptoTransform = cryptoProvider.CreateEncryptor();
                // In write mode, plaintext written here is encrypted and forwarded to
                // fileStreamOutput, right after the header.
                CryptoStream cryptoStreamOutput = new CryptoStream(fileStreamOutput, cryptoTransform, CryptoStreamMode.Write);


                do
                {

                    readBuffer = new byte[Commons.BUFFER_SIZE];

                    readedBytes = fileStreamInput.Read(readBuffer, 0, readBuffer.Length);

                    this.TotalReadBytes += readedBytes;

                    // The final pass writes 0 bytes, which changes nothing; TotalReadBytes counts
                    // plaintext read from the input.
                    cryptoStreamOutput.Write(readBuffer, 0, readedBytes);

                    this.ReportProgress(0);

                } while (readedBytes != 0);

                // This emits the last padded block; without it the tail of the data would be
                // missing. Example: a 4096-byte file gives 4112 ciphertext bytes plus the 28-byte
                // header, 4140 in all.
                cryptoStreamOutput.FlushFinalBlock();

                this.Status = Commons.STATUS_DONE;
            }
            catch(Exception e)
            {
                this.Status = Commons.STATUS_ERROR;
                this.ErrorMessage = e.Message;
            }
            finally 
            {
                fileStreamInput.Close();
                fileStreamOutput?.Close();
            }
        }
    }
}
