/*
 * Checks the input path, output path and password, then runs two jobs in sequence while a progress
 * window takes the place of this hidden one. The Encrypt button and the Enter key in the password
 * box both call startEncryption. A FileVerificator runs first. Its completion handler then builds
 * a FileEncryptor from the MD5Sum it produced. Every finishing path closes both windows.
 */
using quadaFen;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace fileCryptEncryptorUI
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void EncryptFileButton_Click(object sender, RoutedEventArgs e)
        {
            startEncryption();

        }

        /// <summary>
        /// If no file was chosen, the text becomes empty, and the empty-field check in
        /// startEncryption rejects it.
        /// </summary>
        private void SetInputFileTextBox_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.ShowDialog();

            InputFileTextBox.Text = ofd.FileName;
        }

        private void SetOutputFileTextBox_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.ShowDialog();

            OutputFileTextBox.Text = sfd.FileName;
        }

        public void SetInputAndDefaultOutput(string inputFile)
        {
            InputFileTextBox.Text = inputFile;
            // The full input name is kept and the extension is appended, so C:\data\a.txt becomes
            // C:\data\a.txt.cnfcrypt.
            OutputFileTextBox.Text = inputFile + ".cnfcrypt";
            PasswordTextBox.Focus();
        }

        private void PasswordTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                startEncryption();
            }
        }

        private void startEncryption()
        {
            string inputFilePath = InputFileTextBox.Text;
            string outputFilePath = OutputFileTextBox.Text;
            string password = PasswordTextBox.Password;

            // These checks compare only with the empty string, so a path made of spaces passes
            // here and then fails the existence check. Because they run before any window changes,
            // a failed check leaves the form as it was.
            if (inputFilePath == "")
            {
                MessageBox.Show("Input field is empty. Please fill the field and try again", "cnfCrypt", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (outputFilePath == "")
            {
                MessageBox.Show("Output field is empty. Please fill the field and try again", "cnfCrypt", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (password == "")
            {
                MessageBox.Show("Password field is empty. Please fill the field and try again", "cnfCrypt", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!File.Exists(inputFilePath))
            {
                System.Windows.MessageBox.Show("Input file does not exists. Please check input file.");
                return;
            }

            // The window is hidden rather than closed because the handlers below still read
            // InputFileTextBox and close this window at the end.
            this.Visibility = Visibility.Hidden;

            EncryptorProgressWindow progressWindow = new EncryptorProgressWindow();
            progressWindow.Show();
            this.Dispatcher.Invoke(() => { progressWindow.SetProgressBarTitle("Calculating MD5 Sum'" + System.IO.Path.GetFileName(inputFilePath) + "'..."); });
            
            var verificator = new FileVerificator(inputFilePath);
            verificator.ProgressChanged += (s, e) =>
            {
                progressWindow.SetProgressBar(verificator.TotalReadBytes, verificator.FileSize);
            };
            verificator.RunWorkerCompleted += (s, e) =>
            {
                this.Dispatcher.Invoke(() => { progressWindow.SetProgressBarTitle("Encrypting file '" + System.IO.Path.GetFileName(InputFileTextBox.Text) + "'..."); });
                // When the checksum fails, no encryptor is created. The error is shown, both
                // windows close, and the handler returns.
                if (e.Error != null || verificator.Status == Commons.STATUS_ERROR) {

                    System.Windows.MessageBox.Show("Calculationg CRC error: " + (e.Error?.Message ?? verificator.ErrorMessage), "cnfCrypt", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Dispatcher.Invoke(() => { progressWindow.Close(); });
                    this.Close();
                    return;
                }

                // The encryptor is created here because it needs verificator.MD5Sum, which is read
                // only once verification has completed.
                var encryptor = new FileEncryptor(inputFilePath, outputFilePath, password, verificator.MD5Sum);
                encryptor.ProgressChanged += (s, e) =>
                {
                    progressWindow.SetProgressBar(encryptor.TotalReadBytes, encryptor.FileSize);
                };
                encryptor.RunWorkerCompleted += (s, e) =>
                {
                    // The progress window closes before either message appears.
                    this.Dispatcher.Invoke(() => { progressWindow.Close(); });

                    if (e.Error != null || encryptor.Status == Commons.STATUS_ERROR)
                    {
                        System.Windows.MessageBox.Show("Encrypting error: " + (e.Error?.Message ?? encryptor.ErrorMessage), "cnfCrypt", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else {
                        System.Windows.MessageBox.Show("Encryption completed.", "cnfCrypt", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    
                    this.Close();
                };
                encryptor.RunWorkerAsync();
            };
            // The verificator is started last, so both handlers are attached before it can raise
            // any event.
            verificator.RunWorkerAsync();
        }
    }
}
