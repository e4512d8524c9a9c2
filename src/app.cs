/*
 * Startup hook that installs a handler for unhandled UI-thread exceptions and adds TLS 1.2 to the
 * allowed protocols before normal startup continues.
 */
using System;
using System.IO;
using System.Windows;

namespace SyreDor
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += (s, a) =>
            {
                try
                {
                    Directory.CreateDirectory(Core.Settings.DataDir);
                    File.AppendAllText(Path.Combine(Core.Settings.DataDir, "error.log"),
                        DateTime.Now + " " + a.Exception + Environment.NewLine);
                }
                catch { }
                MessageBox.Show(a.Exception.Message, "SyreDor", MessageBoxButton.OK, MessageBoxImage.Error);
                // Handled is set after the error is written to error.log in DataDir and the
                // message is shown, so the app keeps running. Failures to write the log are
                // ignored.
                a.Handled = true;
            };
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            base.OnStartup(e);
        }
    }
}
