using System.Windows;

namespace UniversalDeviceApplication {
    public partial class App : Application {
        protected override void OnStartup( StartupEventArgs e ) {
            // An IP address on the command line asks the window to connect to that device.
            Views.MainWindow.HandleParameter( e.Args );
            base.OnStartup( e );
        }
    }
}
