/*
 * Runs a WPF installer window under Burn: it saves the UI thread's dispatcher, shows the window,
 * starts detection, and blocks in the dispatcher loop before telling the engine to quit.
 */
using System.Windows.Threading;
using WUX = Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: WUX.BootstrapperApplication(typeof(CustomBootstrapperApplication.CustomUI))]

namespace CustomBootstrapperApplication
{
    // The class Burn's managed host creates; Burn calls Run() on a UI thread.
    public class CustomUI : WUX.BootstrapperApplication
    {
        /// <summary>
        /// Stays null until Run executes.
        /// </summary>
        public static Dispatcher BootstrapperDispatcher { get; private set; }

        protected override void Run()
        {
            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;
            var window = new MainWindow(this);
            Engine.Detect();
            window.Show();
            // Blocks until the dispatcher shuts down, so Quit(0) runs only after the UI loop ends.
            Dispatcher.Run();
            Engine.Quit(0);
        }
    }
}
