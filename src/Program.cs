/*
 * Runs the connector as a single-instance WPF app: a named mutex stops a second copy, then the
 * controller starts and the app runs until something shuts it down, after which the mutex is
 * released.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;

namespace DorbeRio.TacticoolConnector
{
    internal static class Program
    {
        private static Mutex instanceMutex;

        [STAThread]
        private static void Main(string[] args)
        {
            // Matching ignores case, and background mode also hides the already-running message.
            bool startInBackground = args.Any(value => string.Equals(value, "--background", StringComparison.OrdinalIgnoreCase));
            bool createdNew;
            instanceMutex = new Mutex(true, "Local\\DorbeRio.TacticoolConnector", out createdNew);
            if (!createdNew)
            {
                if (!startInBackground)
                {
                    MessageBox.Show(
                        "DorbeRio is already running in the Windows system tray.",
                        "DorbeRio App",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                return;
            }

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Application application = new Application();
            // Run keeps going with no window open until something calls Shutdown.
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            ConnectorController controller = new ConnectorController(application);
            controller.Start(startInBackground);
            application.Run();
            instanceMutex.ReleaseMutex();
            instanceMutex.Dispose();
        }
    }
}
