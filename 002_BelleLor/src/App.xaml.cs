/*
 * Ties the message pipe to the application's lifetime: Application_Startup opens it before the
 * main window is created and shown, and Application_Exit closes the same WCFPipeManager instance.
 */
namespace BelleLor
{
    using BelleLor.Classes.OsmicWCF;
    using System.Windows;

    public partial class App : Application
    {
        private WCFPipeManager pipeManager = new WCFPipeManager();

        /// <summary>
        /// Opens the message pipe, then shows the main window.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.pipeManager.Open();
            this.MainWindow = new MainWindow();
            this.MainWindow.Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            this.pipeManager.Close();
        }
    }
}
