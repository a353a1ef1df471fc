using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace UniversalDeviceApplication {
    public partial class App : Application {
        protected override void OnStartup( StartupEventArgs e ) {
            // When the program already runs, this start hands its arguments to that window and ends.
            Process current = Process.GetCurrentProcess();
            Process running = Process.GetProcessesByName( current.ProcessName ).FirstOrDefault( p => p.Id != current.Id && p.MainWindowHandle != System.IntPtr.Zero );
            if ( running != null ) {
                if ( e.Args.Length > 0 )
                    Views.UnsafeNative.SendMessage( running.MainWindowHandle, string.Join( " ", e.Args ) );
                else
                    Views.UnsafeNative.SetForegroundWindow( running.MainWindowHandle );
                System.Environment.Exit( 0 );
            }
            // An IP address on the command line asks the window to connect to that device.
            Views.MainWindow.HandleParameter( e.Args );
            base.OnStartup( e );
        }
    }
}
