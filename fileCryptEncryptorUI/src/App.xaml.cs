/*
 * Creates and shows the main window. When the tool is launched with arguments, only the first one
 * is used, as the input path with a derived output path.
 */
using System.Windows;

namespace fileCryptEncryptorUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow mw = new MainWindow();

            if (e.Args.Length >= 1)
            {
                mw.SetInputAndDefaultOutput(e.Args[0]);
            }

            mw.Show();
        }
    }
}
