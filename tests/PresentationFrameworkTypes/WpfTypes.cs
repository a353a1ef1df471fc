// Test helper for Mono, which has no WPF: the value types the tested classes need to load.
namespace System.Windows
{
    public enum GridUnitType { Auto, Pixel, Star }

    public enum WindowState { Normal, Minimized, Maximized }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }

        public GridUnitType GridUnitType { get; }
    }
}
