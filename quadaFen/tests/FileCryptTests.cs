/*
 * Exercises the file encryptor, decryptor and MD5 verificator on real files in a temporary folder.
 * xUnit builds a new instance for each test, so each test gets its own folder, and Dispose removes
 * it. The Encrypt helper computes the MD5 sum before it builds the encryptor, because the
 * encryptor takes that sum as an argument. The decryptor then hands the same sum back from the
 * encrypted file. The async test chains the workers through their completion events, and the error
 * tests check Status and ErrorMessage rather than exceptions, except where the encryptor throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace quadaFen
{
    public class FileCryptTests : IDisposable
    {
        private const string PASSWORD = "secret";

        /// <summary>
        /// Absolute path of this test's folder; every file name is resolved against it through
        /// PathOf.
        /// </summary>
        private string _folder;

        public FileCryptTests()
        {
            this._folder = Directory.CreateTempSubdirectory("quadaFen").FullName;
        }

        public void Dispose()
        {
            // The recursive delete also removes the encrypted, decrypted and copied files a test
            // leaves behind.
            Directory.Delete(this._folder, true);
        }

        // An empty name stays empty, for the fields' empty-value checks.
        private string PathOf(string name)
        {
            return name == "" ? "" : Path.Combine(this._folder, name);
        }

        // Spans several buffers and ends in a partial AES block; fixed bytes keep every run alike.
        private byte[] WriteInput(string name)
        {
            byte[] data = new byte[3 * Commons.BUFFER_SIZE + 5];
            for (int i = 0; i < data.Length; i++)
            {
                // The values run 0 to 250 and then wrap, so byte 251 is 0 again and the content is
                // not one repeated value.
                data[i] = (byte)(i % 251);
            }
            File.WriteAllBytes(this.PathOf(name), data);
            return data;
        }

        // As MainWindow joins them: the MD5 sum first, then the encryptor built from it.
        private FileVerificator Encrypt(string input, string output)
        {
            FileVerificator verificator = new FileVerificator(input);
            verificator.CalculateMD5();
            FileEncryptor encryptor = new FileEncryptor(input, output, PASSWORD, verificator.MD5Sum);
            encryptor.Encrypt();
            Assert.Equal(Commons.STATUS_DONE, encryptor.Status);
            // Equal counts show that the encryptor read the whole input, not just the first
            // buffer.
            Assert.Equal(encryptor.FileSize, encryptor.TotalReadBytes);
            return verificator;
        }

        [Fact]
        public void EncryptThenDecrypt_GivesBackTheFile()
        {
            byte[] data = this.WriteInput("in.bin");
            FileVerificator verificator = this.Encrypt(this.PathOf("in.bin"), this.PathOf("in.bin.cnfcrypt"));

            FileDecryptor decryptor = new FileDecryptor(this.PathOf("in.bin.cnfcrypt"), this.PathOf("out.bin"), PASSWORD);
            decryptor.Decrypt();

            Assert.Equal(Commons.STATUS_DONE, decryptor.Status);
            Assert.Equal(data, File.ReadAllBytes(this.PathOf("out.bin")));
            Assert.Equal(data.Length, decryptor.FileSize);
            // The decryptor recovers the sum computed before encryption, so the encrypted file
            // carries it and the output can be checked against it.
            Assert.Equal(verificator.MD5Sum, decryptor.MD5sum);
            Assert.Equal(decryptor.FileSize, decryptor.TotalReadBytes);
            Assert.Equal(verificator.FileSize, verificator.TotalReadBytes);

            FileVerificator outputVerificator = new FileVerificator(this.PathOf("out.bin"));
            outputVerificator.CalculateMD5();
            Assert.True(outputVerificator.Check(decryptor.MD5sum));
        }

        [Fact]
        public async Task RunWorkerAsync_ChainsAsMainWindowDoes()
        {
            byte[] data = this.WriteInput("in.bin");
            // With RunContinuationsAsynchronously, the awaiting test code does not run inline on
            // the worker thread that completes the task.
            TaskCompletionSource progressed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource<int> completed = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

            FileVerificator verificator = new FileVerificator(this.PathOf("in.bin"));
            verificator.RunWorkerCompleted += (s, e) =>
            {
                FileEncryptor encryptor = new FileEncryptor(this.PathOf("in.bin"), this.PathOf("out.cnfcrypt"), PASSWORD, verificator.MD5Sum);
                // ProgressChanged can fire more than once. TrySetResult ignores the later calls,
                // where SetResult would throw.
                encryptor.ProgressChanged += (s, e) => progressed.TrySetResult();
                encryptor.RunWorkerCompleted += (s, e) => completed.SetResult(encryptor.Status);
                // The encryptor starts from the verificator's completion handler, so MD5Sum is
                // already filled in when it is read.
                encryptor.RunWorkerAsync();
            };
            verificator.RunWorkerAsync();

            // Each wait has a 30-second limit, so a worker that never finishes or never reports
            // fails the test instead of hanging it.
            Assert.Equal(Commons.STATUS_DONE, await completed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            await progressed.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // The range 12..28 takes 16 bytes starting at offset 12, the length of an MD5 sum, and
            // they must equal the sum of the plain input.
            Assert.Equal(MD5.HashData(data), File.ReadAllBytes(this.PathOf("out.cnfcrypt"))[12..28]);
        }

        [Fact]
        public void Verificator_SumsTheBytes_AndCheckRejectsAnotherSum()
        {
            byte[] data = this.WriteInput("in.bin");
            FileVerificator verificator = new FileVerificator(this.PathOf("in.bin"));
            verificator.CalculateMD5();

            Assert.Equal(MD5.HashData(data), verificator.MD5Sum);
            Assert.True(verificator.Check(MD5.HashData(data)));
            // The sum of a single byte differs from the input's sum, so Check must return false.
            Assert.False(verificator.Check(MD5.HashData(new byte[] { 1 })));
        }

        [Fact]
        public void Verificator_MissingFile_IsAnError()
        {
            FileVerificator verificator = new FileVerificator(this.PathOf("missing.bin"));
            verificator.CalculateMD5();

            Assert.Equal(Commons.STATUS_ERROR, verificator.Status);
            Assert.Equal("Cannot verify file. Input file does not exists.", verificator.ErrorMessage);
        }

        // "enc" stands for an encrypted file, "version" for one whose header has another version.
        [Theory]
        [InlineData("enc", "out.bin", "other", null)]
        [InlineData("version", "out.bin", PASSWORD, "Incorrect encryption file version")]
        [InlineData("missing.bin", "out.bin", PASSWORD, "Input file does not exists")]
        [InlineData("", "out.bin", PASSWORD, "Empty input file")]
        [InlineData("enc", "", PASSWORD, "Empty output file")]
        [InlineData("enc", "out.bin", "", "Empty password")]
        public void Decryptor_ReportsErrors(string input, string output, string password, string message)
        {
            this.WriteInput("in.bin");
            // Every case rebuilds both files. "enc" is a real encryption, and "version" is its
            // copy with the first byte changed to 0x02.
            this.Encrypt(this.PathOf("in.bin"), this.PathOf("enc"));
            byte[] encrypted = File.ReadAllBytes(this.PathOf("enc"));
            encrypted[0] = 0x02;
            File.WriteAllBytes(this.PathOf("version"), encrypted);

            FileDecryptor decryptor = new FileDecryptor(this.PathOf(input), this.PathOf(output), password);
            decryptor.Decrypt();

            Assert.Equal(Commons.STATUS_ERROR, decryptor.Status);
            if (message == null)
            {
                // With the wrong password, only a non-empty message is required, not its exact
                // wording.
                Assert.False(string.IsNullOrEmpty(decryptor.ErrorMessage));
            }
            else
            {
                Assert.Equal(message, decryptor.ErrorMessage);
            }
        }

        // The program reads the status: an output it cannot write is an error, not a finished job.
        [Fact]
        public void Encryptor_UnwritableOutput_IsAnError()
        {
            this.WriteInput("in.bin");
            // The "missing" subfolder is never created, so the output file cannot be opened for
            // writing.
            FileEncryptor encryptor = new FileEncryptor(this.PathOf("in.bin"), this.PathOf("missing/out.cnfcrypt"), PASSWORD, new byte[16]);
            encryptor.Encrypt();

            Assert.Equal(Commons.STATUS_ERROR, encryptor.Status);
            // Only the output file name must appear in the message, not a fixed text.
            Assert.Contains("out.cnfcrypt", encryptor.ErrorMessage);
        }

        [Theory]
        [InlineData("", "out.cnfcrypt", PASSWORD, "Empty input file")]
        [InlineData("in.bin", "", PASSWORD, "Empty output file")]
        [InlineData("in.bin", "out.cnfcrypt", "", "Empty password")]
        public void Encryptor_EmptyField_Throws(string input, string output, string password, string message)
        {
            FileEncryptor encryptor = new FileEncryptor(this.PathOf(input), this.PathOf(output), password, new byte[16]);

            // Unlike the decryptor, which reports empty fields through Status without throwing,
            // the encryptor throws and also sets Status to the error value.
            Exception e = Assert.Throws<Exception>(() => encryptor.Encrypt());

            Assert.Equal(message, e.Message);
            Assert.Equal(Commons.STATUS_ERROR, encryptor.Status);
        }
    }
}
