// Test helper for Mono, which has no WPF: the WPF types that the tested classes name, so that
// Mono can load those classes and compile their methods. The value types hold their values; a
// file dialog cannot be shown here and throws when asked to.
using System;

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

namespace Microsoft.Win32
{
    public abstract class CommonDialog
    {
        public bool? ShowDialog()
        {
            throw new NotSupportedException("WPF dialogs do not run under Mono.");
        }
    }

    public abstract class FileDialog : CommonDialog
    {
        public string FileName { get; set; }
        public string DefaultExt { get; set; }
        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
    }

    public class OpenFileDialog : FileDialog
    {
    }

    public class SaveFileDialog : FileDialog
    {
        public bool CreatePrompt { get; set; }
        public bool OverwritePrompt { get; set; }
    }
}
