// Replacement for the MahApps.Metro library, which no package registry here serves. It holds only
// the members the program's code and XAML call, each doing its work in plain WPF: the window and
// tab control are plain Window and TabControl subclasses, the number box, time picker and toggle
// switch keep and format their values, and the helpers' attached properties are there for the
// XAML setters.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty TitleCharacterCasingProperty =
            DependencyProperty.Register(nameof(TitleCharacterCasing), typeof(CharacterCasing), typeof(MetroWindow),
                new PropertyMetadata(CharacterCasing.Upper, (d, e) => d.CoerceValue(TitleProperty)));
        /// <summary>
        /// Here the brush only becomes BorderBrush, while MahApps draws it as a glow outside the
        /// window edge.
        /// </summary>
        public static readonly DependencyProperty GlowBrushProperty =
            DependencyProperty.Register(nameof(GlowBrush), typeof(Brush), typeof(MetroWindow),
                new PropertyMetadata(null, (d, e) => ((MetroWindow)d).BorderBrush = (Brush)e.NewValue));
        /// <summary>
        /// Stored but never used here, since this window keeps the plain Windows title bar; MahApps
        /// shows the title through this template.
        /// </summary>
        public static readonly DependencyProperty TitleTemplateProperty =
            DependencyProperty.Register(nameof(TitleTemplate), typeof(DataTemplate), typeof(MetroWindow));

        static MetroWindow()
        {
            // Title itself is coerced to the chosen casing here, so reading Title gives the
            // changed text; MahApps leaves Title as set and changes only how its title bar shows
            // it.
            TitleProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(string.Empty, null, CoerceTitle));
        }

        public MetroWindow()
        {
            BorderThickness = new Thickness(1);
        }

        /// <summary>
        /// Upper (the default) shows the title in capitals.
        /// </summary>
        public CharacterCasing TitleCharacterCasing
        {
            get { return (CharacterCasing)GetValue(TitleCharacterCasingProperty); }
            set { SetValue(TitleCharacterCasingProperty, value); }
        }

        /// <summary>
        /// Drawn as the window's border.
        /// </summary>
        public Brush GlowBrush
        {
            get { return (Brush)GetValue(GlowBrushProperty); }
            set { SetValue(GlowBrushProperty, value); }
        }

        public DataTemplate TitleTemplate
        {
            get { return (DataTemplate)GetValue(TitleTemplateProperty); }
            set { SetValue(TitleTemplateProperty, value); }
        }

        private static object CoerceTitle(DependencyObject d, object value)
        {
            string title = (string)value ?? "";
            switch (((MetroWindow)d).TitleCharacterCasing)
            {
                case CharacterCasing.Upper: return title.ToUpper(CultureInfo.CurrentCulture);
                case CharacterCasing.Lower: return title.ToLower(CultureInfo.CurrentCulture);
                default: return title;
            }
        }
    }

    /// <summary>
    /// A plain TabControl, so switching tabs is not animated here as it is in MahApps.
    /// </summary>
    public class MetroAnimatedSingleRowTabControl : TabControl
    {
    }

    public class MetroProgressBar : ProgressBar
    {
    }

    /// <summary>
    /// A text box holding a number between Minimum and Maximum, stepped by Interval with the
    /// arrow keys and shown with StringFormat ("X…" shows and reads hexadecimal).
    /// </summary>
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumericUpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((NumericUpDown)d).ShowValue(), CoerceValueInRange));
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue, Recheck));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue, Recheck));
        public static readonly DependencyProperty IntervalProperty =
            DependencyProperty.Register(nameof(Interval), typeof(double), typeof(NumericUpDown), new PropertyMetadata(1.0));
        public static readonly DependencyProperty StringFormatProperty =
            DependencyProperty.Register(nameof(StringFormat), typeof(string), typeof(NumericUpDown), new PropertyMetadata("", (d, e) => ((NumericUpDown)d).ShowValue()));
        public static readonly DependencyProperty InterceptManualEnterProperty =
            DependencyProperty.Register(nameof(InterceptManualEnter), typeof(bool), typeof(NumericUpDown),
                new PropertyMetadata(true, (d, e) => ((NumericUpDown)d).IsReadOnly = !(bool)e.NewValue));

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double Interval
        {
            get { return (double)GetValue(IntervalProperty); }
            set { SetValue(IntervalProperty, value); }
        }

        public string StringFormat
        {
            get { return (string)GetValue(StringFormatProperty); }
            set { SetValue(StringFormatProperty, value); }
        }

        /// <summary>
        /// False leaves only the arrow keys to change the number.
        /// </summary>
        public bool InterceptManualEnter
        {
            get { return (bool)GetValue(InterceptManualEnterProperty); }
            set { SetValue(InterceptManualEnterProperty, value); }
        }

        private bool IsHex => StringFormat != null && StringFormat.StartsWith("X", StringComparison.OrdinalIgnoreCase);

        private static void Recheck(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static object CoerceValueInRange(DependencyObject d, object value)
        {
            NumericUpDown box = (NumericUpDown)d;
            double? number = (double?)value;
            return number.HasValue ? Math.Max(box.Minimum, Math.Min(box.Maximum, number.Value)) : number;
        }

        private void ShowValue()
        {
            if (!Value.HasValue)
            {
                Text = "";
            }
            else if (IsHex)
            {
                Text = ((long)Value.Value).ToString(StringFormat, CultureInfo.CurrentCulture);
            }
            else
            {
                Text = Value.Value.ToString(StringFormat, CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Only the Up and Down keys step the value here; the stub has no up and down buttons and
        /// does not react to the mouse wheel, unlike MahApps.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Value = (Value ?? 0) + (e.Key == Key.Up ? Interval : -Interval);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// The typed text becomes the Value before LostFocus handlers run; text that is no
        /// number puts the Value back.
        /// </summary>
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            long hex;
            double number;
            if (Text.Trim() == "")
            {
                Value = null;
            }
            else if (IsHex && long.TryParse(Text.Trim(), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out hex))
            {
                Value = hex;
            }
            else if (!IsHex && double.TryParse(Text, NumberStyles.Number, CultureInfo.CurrentCulture, out number))
            {
                Value = number;
            }
            ShowValue();
            base.OnLostFocus(e);
        }
    }

    /// <summary>
    /// A text box for a time of day, shown short; the date part of SelectedDateTime is kept.
    /// </summary>
    public class TimePicker : TextBox
    {
        public static readonly DependencyProperty SelectedDateTimeProperty =
            DependencyProperty.Register(nameof(SelectedDateTime), typeof(DateTime?), typeof(TimePicker),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((TimePicker)d).ShowTime()));

        public DateTime? SelectedDateTime
        {
            get { return (DateTime?)GetValue(SelectedDateTimeProperty); }
            set { SetValue(SelectedDateTimeProperty, value); }
        }

        /// <summary>
        /// Only typed text sets the time here, while MahApps' TimePicker also offers a drop-down
        /// for picking the time.
        /// </summary>
        private void ShowTime()
        {
            Text = SelectedDateTime.HasValue ? SelectedDateTime.Value.ToShortTimeString() : "";
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            DateTime time;
            if (Text.Trim() == "")
            {
                SelectedDateTime = null;
            }
            else if (DateTime.TryParse(Text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out time))
            {
                DateTime day = (SelectedDateTime ?? DateTime.Today).Date;
                SelectedDateTime = day + time.TimeOfDay;
            }
            ShowTime();
            base.OnLostFocus(e);
        }
    }

    /// <summary>
    /// An on/off switch: IsOn follows the check box and the other way round.
    /// </summary>
    public class ToggleSwitch : CheckBox
    {
        /// <summary>
        /// A check box underneath, so it looks like one and has none of the on and off content
        /// MahApps' switch shows.
        /// </summary>
        public static readonly DependencyProperty IsOnProperty =
            DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(ToggleSwitch),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ToggleSwitch)d).IsChecked = (bool)e.NewValue));

        public bool IsOn
        {
            get { return (bool)GetValue(IsOnProperty); }
            set { SetValue(IsOnProperty, value); }
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            IsOn = true;
            base.OnChecked(e);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            IsOn = false;
            base.OnUnchecked(e);
        }
    }

    public enum UnderlinedType
    {
        None,
        TabPanel
    }

    public static class TabControlHelper
    {
        /// <summary>
        /// These attached properties only store values here and nothing reads them, while the
        /// MahApps tab styles draw underlines from them.
        /// </summary>
        public static readonly DependencyProperty UnderlinedProperty = Attached<UnderlinedType>("Underlined");
        public static readonly DependencyProperty UnderlineBrushProperty = Attached<Brush>("UnderlineBrush");
        public static readonly DependencyProperty UnderlineMouseOverBrushProperty = Attached<Brush>("UnderlineMouseOverBrush");
        public static readonly DependencyProperty UnderlineThicknessProperty = Attached<double>("UnderlineThickness");
        public static readonly DependencyProperty SelectedUnderlineThicknessProperty = Attached<double>("SelectedUnderlineThickness");
        public static readonly DependencyProperty UnderlinePanelHeightProperty = Attached<double>("UnderlinePanelHeight");
        public static readonly DependencyProperty SelectedUnderlinePanelHeightProperty = Attached<double>("SelectedUnderlinePanelHeight");

        internal static DependencyProperty Attached<T>(string name, Type owner = null)
        {
            return DependencyProperty.RegisterAttached(name, typeof(T), owner ?? typeof(TabControlHelper));
        }

        public static UnderlinedType GetUnderlined(DependencyObject element) => (UnderlinedType)element.GetValue(UnderlinedProperty);
        public static void SetUnderlined(DependencyObject element, UnderlinedType value) => element.SetValue(UnderlinedProperty, value);
        public static Brush GetUnderlineBrush(DependencyObject element) => (Brush)element.GetValue(UnderlineBrushProperty);
        public static void SetUnderlineBrush(DependencyObject element, Brush value) => element.SetValue(UnderlineBrushProperty, value);
        public static Brush GetUnderlineMouseOverBrush(DependencyObject element) => (Brush)element.GetValue(UnderlineMouseOverBrushProperty);
        public static void SetUnderlineMouseOverBrush(DependencyObject element, Brush value) => element.SetValue(UnderlineMouseOverBrushProperty, value);
        public static double GetUnderlineThickness(DependencyObject element) => (double)element.GetValue(UnderlineThicknessProperty);
        public static void SetUnderlineThickness(DependencyObject element, double value) => element.SetValue(UnderlineThicknessProperty, value);
        public static double GetSelectedUnderlineThickness(DependencyObject element) => (double)element.GetValue(SelectedUnderlineThicknessProperty);
        public static void SetSelectedUnderlineThickness(DependencyObject element, double value) => element.SetValue(SelectedUnderlineThicknessProperty, value);
        public static double GetUnderlinePanelHeight(DependencyObject element) => (double)element.GetValue(UnderlinePanelHeightProperty);
        public static void SetUnderlinePanelHeight(DependencyObject element, double value) => element.SetValue(UnderlinePanelHeightProperty, value);
        public static double GetSelectedUnderlinePanelHeight(DependencyObject element) => (double)element.GetValue(SelectedUnderlinePanelHeightProperty);
        public static void SetSelectedUnderlinePanelHeight(DependencyObject element, double value) => element.SetValue(SelectedUnderlinePanelHeightProperty, value);
    }

    public static class HeaderedControlHelper
    {
        /// <summary>
        /// Likewise only stored here, while MahApps' header templates apply these fonts.
        /// </summary>
        public static readonly DependencyProperty HeaderFontFamilyProperty = TabControlHelper.Attached<FontFamily>("HeaderFontFamily", typeof(HeaderedControlHelper));
        public static readonly DependencyProperty HeaderFontSizeProperty = TabControlHelper.Attached<double>("HeaderFontSize", typeof(HeaderedControlHelper));
        public static readonly DependencyProperty HeaderFontWeightProperty = TabControlHelper.Attached<FontWeight>("HeaderFontWeight", typeof(HeaderedControlHelper));

        public static FontFamily GetHeaderFontFamily(DependencyObject element) => (FontFamily)element.GetValue(HeaderFontFamilyProperty);
        public static void SetHeaderFontFamily(DependencyObject element, FontFamily value) => element.SetValue(HeaderFontFamilyProperty, value);
        public static double GetHeaderFontSize(DependencyObject element) => (double)element.GetValue(HeaderFontSizeProperty);
        public static void SetHeaderFontSize(DependencyObject element, double value) => element.SetValue(HeaderFontSizeProperty, value);
        public static FontWeight GetHeaderFontWeight(DependencyObject element) => (FontWeight)element.GetValue(HeaderFontWeightProperty);
        public static void SetHeaderFontWeight(DependencyObject element, FontWeight value) => element.SetValue(HeaderFontWeightProperty, value);
    }
}
