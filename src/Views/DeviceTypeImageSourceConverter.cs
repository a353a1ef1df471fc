/*
 * Picks the device image for a WPF binding from a device type number: 1 selects the HUBBCOM image,
 * while any other number, null, or a value that isn't a boxed int yields the generic one.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace UniversalDeviceApplication.Views {
    public class DeviceTypeImageSourceConverter : IValueConverter {
        public object Convert( object value, Type targetType, object parameter, CultureInfo culture ) {
            // Set before the try so that the catch path still returns the generic image.
            Uri _pathUri = new Uri( "../Generic Device.png", UriKind.Relative );

            try {
                if( value == null )
                    return new BitmapImage( _pathUri );

                // A boxed long or a string throws here, and the empty catch keeps the default.
                int _deviceType = ( int )value;

                switch( _deviceType ) {
                    case 1:
                        _pathUri = new Uri( "../HUBBCOM Device.png", UriKind.Relative );
                        break;
                    default:
                        _pathUri = new Uri( "../Generic Device.png", UriKind.Relative );
                        break;
                }
            } catch( Exception ) { }

            return new BitmapImage( _pathUri );
        }

        // No need to implement converting back on a one-way binding
        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) {
            return null;
        }
    }
}
