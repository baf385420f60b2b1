/*
 * Computes the MD5 of a file in 4096-byte chunks on a BackgroundWorker thread and exposes its
 * progress through public fields. Check then compares the result with another hash. CalculateMD5
 * must finish before Check is called, because Check reads MD5Sum.
 */
using System.IO;
using System;
using System.ComponentModel;
using System.Security.Cryptography;

namespace quadaFen
{
    public class FileVerificator: BackgroundWorker
    {
        private string _inputFile;

        public byte[] MD5Sum;

        public long TotalReadBytes;
        public long FileSize;

        public int Status;
        public string ErrorMessage;

        public FileVerificator(string inputFile)
        {
            this._inputFile = inputFile;

            this.Status = Commons.STATUS_CREATED;

            this.WorkerReportsProgress = true;

            this.DoWork += (s, e) => this.CalculateMD5();
        }

        public void CalculateMD5()
        {
            this.Status = Commons.STATUS_INPROGRESS;

            if (!File.Exists(this._inputFile))
            {
                // A missing file is recorded in Status and ErrorMessage, and MD5Sum stays null.
                this.Status = Commons.STATUS_ERROR;
                this.ErrorMessage = "Cannot verify file. Input file does not exists.";
                return;
            }

            FileInfo inputFileInfo = new FileInfo(this._inputFile);
            this.FileSize = inputFileInfo.Length;

            MD5CryptoServiceProvider hashProvider = new MD5CryptoServiceProvider();

            FileStream fileStreamInput = new FileStream(this._inputFile, FileMode.Open);

            try
            {
                int readedBytes;
                byte[] readBuffer;
                do
                {

                    readBuffer = new byte[Commons.BUFFER_SIZE];

                    readedBytes = fileStreamInput.Read(readBuffer, 0, readBuffer.Length);

                    this.TotalReadBytes += readedBytes;

                    // Each chunk is fed into the running hash with a null output buffer because
                    // only the hash is wanted; the final 0-byte pass adds nothing.
                    hashProvider.TransformBlock(readBuffer, 0, readedBytes, null, 0);

                    this.ReportProgress(0);

                } while (readedBytes != 0);

                // This call finalizes the hash; Hash cannot be read before it.
                hashProvider.TransformFinalBlock(readBuffer, 0, 0);

                this.MD5Sum = hashProvider.Hash;
            }
            finally
            {
                // There is no catch, so a read error still closes the stream and then propagates
                // out of CalculateMD5.
                fileStreamInput.Close();
            }
            
        }

        public bool Check(byte[] md5ToCheck)
        {
            // Base64 is a one-to-one encoding, so equal strings mean equal byte arrays; a null
            // MD5Sum, when no hash has been computed, makes ToBase64String throw.
            string md5FromFile = Convert.ToBase64String(this.MD5Sum);
            string md5Check = Convert.ToBase64String(md5ToCheck);

            return md5FromFile == md5Check;
        }
    }
}
