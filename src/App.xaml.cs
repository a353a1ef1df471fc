using System.Windows;

namespace UniversalDeviceApplication {
    public partial class App : Application {
    }
}
