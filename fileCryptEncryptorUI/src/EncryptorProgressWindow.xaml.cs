/*
 * Shows a label and a bar that the encryption flow updates during checksum and encryption.
 */
using System.Windows;
using System.Windows.Controls;

namespace fileCryptEncryptorUI
{
    /// <summary>
    /// Interaction logic for EncryptorProgressWindow.xaml
    /// </summary>
    public partial class EncryptorProgressWindow : Window
    {
        public EncryptorProgressWindow()
        {
            InitializeComponent();
        }

        public void SetProgressBarTitle(string text)
        {
            EncryptionProgressLabel.Text = text;
        }

        /// <summary>
        /// The bar shows value as a share of maximum: 512 bytes read of 2048 fills a quarter.
        /// Callers pass the total file size on every update.
        /// </summary>
        public void SetProgressBar(double value, double maximum)
        {
            EncryptionProgressBar.Value = value;
            EncryptionProgressBar.Maximum = maximum;
        }
    }
}
