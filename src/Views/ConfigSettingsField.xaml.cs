/*
 * Hosts one editable device configuration value. The host supplies the raw string, its type code,
 * a choice list, limits, a step, a decimal resolution and a validation pattern through dependency
 * properties. On Loaded, the control shows only the editor that matches DatatypeSetting and parses
 * the stored string into that editor. Each editor's selection or lost-focus handler formats its
 * value back into ValueSetting. The stored shapes are fixed: "1"/"0" for on/off, "HH:mm - HH:mm"
 * for ranges, and "mask, h:mm AM/PM" for day schedules. Load and save must keep the same string
 * layout for the value to round-trip.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UniversalDeviceApplication.Models;

namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// Interaction logic for ConfigSettingsField.xaml
    /// For Config Value: 0 = Text value in ucValue0, 1 = Combobox value
    ///                   ucValue1, 2 = List value in ucValue2,
    ///                   3 = Integer value ucValue3, 4 = Hex value in ucValue3, 5 = Password value in ucValue5, 
    ///                   6 = Start - End time value in ucValue6, 7 = On/Off value in ucValue7,
    ///                   10 = Days and time value in ucValue10, 11 = Decimal value in ucValue11
    /// </summary>
    public partial class ConfigSettingsField : UserControl, INotifyPropertyChanged
    {
        // Dependency Property is done this way to allow binding from a View Model.
        public static readonly DependencyProperty IdentSettingProperty =
            DependencyProperty.Register(nameof(IdentSetting), typeof(string), typeof(ConfigSettingsField));
        /// <summary>
        /// None of these registrations pass metadata, so unset properties hold the type default.
        /// DatatypeSetting therefore starts at 0, which selects the text editor. ResolutionSetting
        /// starts at 0, which skips decimal formatting, and IsValidDataSetting starts at false.
        /// </summary>
        public static readonly DependencyProperty LabelSettingProperty =
            DependencyProperty.Register(nameof(LabelSetting), typeof(string), typeof(ConfigSettingsField));
        public static readonly DependencyProperty DatatypeSettingProperty =
            DependencyProperty.Register(nameof(DatatypeSetting), typeof(int), typeof(ConfigSettingsField));
        public static readonly DependencyProperty ValueSettingProperty =
            DependencyProperty.Register(nameof(ValueSetting), typeof(string), typeof(ConfigSettingsField));
        public static readonly DependencyProperty ValidateSettingProperty =
            DependencyProperty.Register(nameof(ValidateSetting), typeof(string), typeof(ConfigSettingsField));
        public static readonly DependencyProperty ListSettingProperty =
            DependencyProperty.Register(nameof(ListSetting), typeof(ObservableCollection<ConfigSettingsList>), typeof(ConfigSettingsField));
        public static readonly DependencyProperty MinSettingProperty =
            DependencyProperty.Register(nameof(MinSetting), typeof(double), typeof(ConfigSettingsField));
        public static readonly DependencyProperty MaxSettingProperty =
            DependencyProperty.Register(nameof(MaxSetting), typeof(double), typeof(ConfigSettingsField));
        public static readonly DependencyProperty IncSettingProperty =
            DependencyProperty.Register(nameof(IncSetting), typeof(double), typeof(ConfigSettingsField));
        public static readonly DependencyProperty ResolutionSettingProperty =
            DependencyProperty.Register(nameof(ResolutionSetting), typeof(int), typeof(ConfigSettingsField));
        public static readonly DependencyProperty IsValidDataSettingProperty =
            DependencyProperty.Register(nameof(IsValidDataSetting), typeof(bool), typeof(ConfigSettingsField));
        public static readonly DependencyProperty IsEditableSettingProperty =
            DependencyProperty.Register(nameof(IsEditableSetting), typeof(bool), typeof(ConfigSettingsField));

        #region "Integer converted value"       
        /// <summary>
        /// Private auto-property used as a plain backing store. Only ValueInt's setter writes it,
        /// so each change raises a notification.
        /// </summary>
        private int _valueInt { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Integer form of ValueSetting, filled on load for types 3 and 4 and rounded down to the
        /// step in ucValue3_LostFocus.
        /// </summary>
        public int ValueInt
        {
            get { return _valueInt; }
            set
            {
                _valueInt = value;
                OnPropertyChanged("ValueInt");
            }
        }
        #endregion

        #region "Double converted value"
        /// <summary>
        /// Backing store for ValueDouble, written only through its setter.
        /// </summary>
        private double _valueDouble { get; set; }

        /// <summary>
        /// Decimal form of ValueSetting for type 11. It is only set when ValueSetting parses under
        /// the current culture.
        /// </summary>
        public double ValueDouble
        {
            get { return _valueDouble; }
            set
            {
                _valueDouble = value;
                OnPropertyChanged("ValueDouble");
            }
        }
        #endregion

        #region "Day Of The Week List for Enable tones"
        /// <summary>
        /// List order matters: index i holds the day whose DayValue is bit i, which is how the load
        /// code maps mask bits onto list items.
        /// </summary>
        public ObservableCollection<DayOfTheWeek> daysOfTheWeek { get; set; } = new ObservableCollection<DayOfTheWeek>();
        #endregion

        /// <summary>
        /// The day list is filled before the XAML is built, so it already has all seven items when
        /// Loaded assigns it as ucValue10a's ItemsSource. Only the inner content's DataContext
        /// points at this control. Its own bindings resolve against these properties, while the
        /// UserControl's DataContext stays with the host.
        /// </summary>
        public ConfigSettingsField()
        {
            PopulateDaysOfTheWeek();
            InitializeComponent();
            (Content as FrameworkElement).DataContext = this;
            this.Loaded += ConfigSettingsField_Loaded;
        }

        /// <summary>
        /// Each day gets a distinct power of two, from Sunday = 1 (bit 0) to Saturday = 64 (bit 6).
        /// Because the bits never overlap, adding selected DayValues gives the same mask as a
        /// bitwise OR, at most 127.
        /// </summary>
        private void PopulateDaysOfTheWeek()
        {
            DayOfTheWeek TheDay = new DayOfTheWeek();

            if (daysOfTheWeek != null)
            {               
                TheDay.TheDay = "Sunday";
                TheDay.DayValue = 1;
                TheDay.ImageSource = "/SydaVex Universal Device Application;component/sunday.png";
                daysOfTheWeek.Add(TheDay);

                TheDay = new DayOfTheWeek();
                TheDay.TheDay = "Monday";
                TheDay.DayValue = 2;
                TheDay.ImageSource = "/SydaVex Universal Device Application;component/monday.png";
                daysOfTheWeek.Add(TheDay);

                TheDay = new DayOfTheWeek();
                TheDay.TheDay = "Tuesday";
                TheDay.DayValue = 4;
                TheDay.ImageSource = "/SydaVex Universal Device Application;component/tuesday.png";
                daysOfTheWeek.Add(TheDay);

                TheDay = new DayOfTheWeek();
                TheDay.TheDay = "Wednesday";
                TheDay.DayValue = 8;
                TheDay.ImageSource = "/SydaVex Universal Device Application;component/wednesday.png";
                daysOfTheWeek.Add(TheDay);

                TheDay = new DayOfTheWeek();
                TheDay.TheDay = "Thursday";
                TheDay.DayValue = 16;
                TheDay.ImageSource = "/SydaVex Universal Device Application;component/thursday.png";
                daysOfTheWeek.Add(TheDay);

                TheDay = new DayOfTheWeek();
                TheDay.TheDay = "Friday";
                TheDay.DayValue = 32;
                TheDay.ImageSource = "/SydaVex Universal Device Application;component/friday.png";
                daysOfTheWeek.Add(TheDay);

                TheDay = new DayOfTheWeek();
                TheDay.TheDay = "Saturday";
                TheDay.DayValue = 64;
                TheDay.ImageSource = "/SydaVex Universal Device Application;component/saturday.png";
                daysOfTheWeek.Add(TheDay);
            }
        }

        /// <summary>
        /// Runs once bindings have delivered the property values, and runs again if the control is
        /// reattached to the visual tree. -1 is only a placeholder, because TryParse overwrites it
        /// and the result is copied only on success.
        /// </summary>
        private void ConfigSettingsField_Loaded(object sender, RoutedEventArgs e)
        {
            int IntTemp = -1;
            double DoubleTemp = -1;

            // Exactly one editor is visible per type code. Types 3 and 4 share ucValue3, type 5
            // shows both password parts, and any other code hides every editor.
            ucValue0.Visibility = (DatatypeSetting == 0) ? Visibility.Visible : Visibility.Collapsed;
            ucValue1.Visibility = (DatatypeSetting == 1) ? Visibility.Visible : Visibility.Collapsed;
            ucValue2.Visibility = (DatatypeSetting == 2) ? Visibility.Visible : Visibility.Collapsed;
            ucValue3.Visibility = (DatatypeSetting == 3 || DatatypeSetting == 4) ? Visibility.Visible : Visibility.Collapsed;
            ucValue5a.Visibility = (DatatypeSetting == 5) ? Visibility.Visible : Visibility.Collapsed;
            ucValue5b.Visibility = (DatatypeSetting == 5) ? Visibility.Visible : Visibility.Collapsed;
            ucValue6.Visibility = (DatatypeSetting == 6) ? Visibility.Visible : Visibility.Collapsed;
            ucValue7.Visibility = (DatatypeSetting == 7) ? Visibility.Visible : Visibility.Collapsed;
            ucValue10.Visibility = (DatatypeSetting == 10) ? Visibility.Visible : Visibility.Collapsed;
            ucValue11.Visibility = (DatatypeSetting == 11) ? Visibility.Visible : Visibility.Collapsed;

            if (DatatypeSetting == 1)
            {
                ucValue1.ItemsSource = ListSetting;
                // The list is also the ItemsSource, so the returned index lines up with the combo
                // items. -1 leaves nothing selected when the value is not found.
                ucValue1.SelectedIndex = ListValue2Index(ListSetting, ValueSetting);
            }
            if (DatatypeSetting == 2)
            {
                ucValue2.ItemsSource = ListSetting;
                ucValue2.SelectedIndex = ListValue2Index(ListSetting, ValueSetting);
            }
            if (DatatypeSetting == 3 || DatatypeSetting == 4)
            {
                // A null ValueSetting counts as empty, except for type 10, which splits it.
                if (!string.IsNullOrEmpty(ValueSetting) && Int32.TryParse(ValueSetting, out IntTemp) == true)
                {
                    ValueInt = IntTemp;
                }
            }
            // For type 4, ucValue3 shows the same integer in hexadecimal with at least one digit.
            // For example, 255 shows as "FF".
            if (DatatypeSetting == 4)
            {
                ucValue3.StringFormat = "X1";
                ucValue3.InterceptManualEnter = false;
            }
            if (DatatypeSetting == 5 && !string.IsNullOrEmpty(ValueSetting))
            {
                ucValue5a.Password = ValueSetting;
            }
            // Reads fixed positions from a "HH:mm - HH:mm" string, the shape the type 6 handlers
            // write. For "08:30 - 17:45", positions 0-1 give 08, 3-4 give 30, 8-9 give 17 and
            // 11-12 give 45. Today's date is only a carrier, because only the hour and minute are
            // written back.
            if (DatatypeSetting == 6 && !string.IsNullOrEmpty(ValueSetting))
            {
                Int16 Hour1 = Convert.ToInt16(ValueSetting.Substring(0, 2));
                Int16 Hour2 = Convert.ToInt16(ValueSetting.Substring(8, 2));
                Int16 Minute1 = Convert.ToInt16(ValueSetting.Substring(3, 2));
                Int16 Minute2 = Convert.ToInt16(ValueSetting.Substring(11, 2));
                ucValue6a.SelectedDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, Hour1, Minute1, 0);
                ucValue6b.SelectedDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, Hour2, Minute2, 0);

            }
            if (DatatypeSetting == 7)
            {
                // Only the exact string "1" turns the switch on. "0", null or any other text
                // leaves it off.
                ucValue7.IsOn = (ValueSetting == "1") ? true : false;
            }
            if (DatatypeSetting == 10)
            {
                ucValue10a.ItemsSource = daysOfTheWeek;
                // Decodes the day mask before the comma into base-2 digits, padded to at least
                // eight, then reverses them so index i is bit i. For "34, 7:30 PM", 34 is
                // "100010", which pads to "00100010" and reverses to "01000100". That selects
                // index 1 (Monday) and index 5 (Friday).
                char[] charArray = Convert.ToString(Convert.ToInt32((ValueSetting.Split(','))[0]), 2).PadLeft(8, '0').ToCharArray();
                Array.Reverse(charArray);
                for (int i = 0; i < ucValue10a.Items.Count; i++)
                {
                    if (charArray[i] == '1')
                    {
                        // The Contains check keeps a repeat Loaded from adding the same item
                        // twice.
                        if (!ucValue10a.SelectedItems.Contains(ucValue10a.Items[i])) ucValue10a.SelectedItems.Add(ucValue10a.Items[i]);
                    }
                }
                string StrHour, StrMinute;
                StrHour = StrMinute = "";
                // Trim drops the space that the save handlers write after the comma.
                string DateInfo = (ValueSetting.Split(','))[1].Trim();
                // A colon at position 1 means a one-digit hour ("7:30 PM"), so the minutes start
                // at 2. Otherwise the hour has two digits ("10:15 AM") and the minutes start at 3.
                if (DateInfo.Substring(1, 1) == ":")
                {
                    StrHour = DateInfo.Substring(0, 1);
                    StrMinute = DateInfo.Substring(2, 2);
                }
                else
                {
                    StrHour = DateInfo.Substring(0, 2);
                    StrMinute = DateInfo.Substring(3, 2);
                }
                int Hour = Convert.ToInt16(StrHour);
                int Minute = Convert.ToInt32(StrMinute);
                // The AM/PM marker sits three characters after the minutes. That is position 5 for
                // a one-digit hour and 6 for two digits. For "7:30 PM", the hour 7 becomes 19,
                // while 12 PM stays 12 because of the Hour < 12 check.
                if (DateInfo.Substring(1, 1) == ":")
                {
                    if (DateInfo.Substring(5, 2) == "PM" && Hour < 12) { Hour += 12; }
                }
                else
                {
                    if (DateInfo.Substring(6, 2) == "PM" && Hour < 12) { Hour += 12; }
                }
                // Midnight arrives as "12:xx AM" and maps to hour 0, so "12:05 AM" becomes 00:05.
                if (Hour == 12 && DateInfo.EndsWith("AM")) { Hour = 0; }
                ucValue10b.SelectedDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, Hour, Minute, 0);
            }
            if (DatatypeSetting == 11)
            {
                if (!string.IsNullOrEmpty(ValueSetting) && Double.TryParse(ValueSetting, out DoubleTemp) == true)
                {
                    ValueDouble = DoubleTemp;
                }
                // The resolution is a count of decimal places. For example, 2 gives a step of
                // 1/10^2 = 0.01 and the display format "N2". A resolution of 0 or less leaves the
                // editor's own step and format in place.
                if (ResolutionSetting > 0)
                {
                    ucValue11.Interval = (1.0 / Math.Pow(10.0, ResolutionSetting));
                    ucValue11.StringFormat = "N" + ResolutionSetting.ToString();
                }
            }
        }

        // DependencyProperty used to allow binding from a View Model.
        public string IdentSetting
        {
            get { return (string)GetValue(IdentSettingProperty); }
            set { SetValueDp(IdentSettingProperty, value); }
        }
        public string LabelSetting
        {
            get { return (string)GetValue(LabelSettingProperty); }
            set { SetValueDp(LabelSettingProperty, value); }
        }
        public int DatatypeSetting
        {
            get { return (int)GetValue(DatatypeSettingProperty); }
            set { SetValueDp(DatatypeSettingProperty, value); }
        }
        public string ValueSetting
        {
            get { return (string)GetValue(ValueSettingProperty); }
            set { SetValueDp(ValueSettingProperty, value); }
        }
        public string ValidateSetting
        {
            get { return (string)GetValue(ValidateSettingProperty); }
            set { SetValueDp(ValidateSettingProperty, value); }
        }
        public ObservableCollection<ConfigSettingsList> ListSetting
        {
            get { return (ObservableCollection<ConfigSettingsList>)GetValue(ListSettingProperty); }
            set { SetValueDp(ListSettingProperty, value); }
        }
        public double MinSetting
        {
            get { return (double)GetValue(MinSettingProperty); }
            set { SetValueDp(MinSettingProperty, value); }
        }
        public double MaxSetting
        {
            get { return (double)GetValue(MaxSettingProperty); }
            set { SetValueDp(MaxSettingProperty, value); }
        }
        public double IncSetting
        {
            get { return (double)GetValue(IncSettingProperty); }
            set { SetValueDp(IncSettingProperty, value); }
        }
        public int ResolutionSetting
        {
            get { return (int)GetValue(ResolutionSettingProperty); }
            set { SetValueDp(ResolutionSettingProperty, value); }
        }
        public bool IsValidDataSetting
        {
            get { return (bool)GetValue(IsValidDataSettingProperty); }
            set { SetValueDp(IsValidDataSettingProperty, value); }
        }
        public bool IsEditableSetting
        {
            get { return (bool)GetValue(IsEditableSettingProperty); }
            set { SetValueDp(IsEditableSettingProperty, value); }
        }
        /// <summary>
        /// Sets the dependency property and also raises PropertyChanged under the calling
        /// property's name, supplied by CallerMemberName (for example "ValueSetting"). This only
        /// happens when the value is set through the CLR wrapper. WPF bindings that write the
        /// dependency property directly skip the wrapper, so they raise no PropertyChanged.
        /// </summary>
        private void SetValueDp(DependencyProperty property, object value, [CallerMemberName] String p = null)
        {
            SetValue(property, value);
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(p));
            }
        }

        #region "Property change support"

        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region "Support"
        /// <summary>
        /// Returns the index of the last item whose Value equals ValueText. Returns -1 for a null
        /// or empty list, or for null or empty text.
        /// </summary>
        private int ListValue2Index(ObservableCollection<ConfigSettingsList> ListArray, string ValueText)
        {
            int retVal = -1;
            int index = 0;
            if (ListArray != null && ListArray.Count > 0 && !string.IsNullOrEmpty(ValueText))
            {
                foreach (ConfigSettingsList lv in ListArray)
                {
                    if (lv.Value == ValueText)
                    {
                        retVal = index;
                    }
                    index += 1;
                }
            }
            return retVal;
        }
        #endregion

        #region "Control Events"
        /// <summary>
        /// ItemsSource is ListSetting, so the selected index reads the matching entry's Value. -1,
        /// which means nothing is selected, is ignored, so clearing the selection keeps the last
        /// stored value.
        /// </summary>
        private void ucValue1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DatatypeSetting == 1 && ucValue1.SelectedIndex >= 0)
            {
                ValueSetting = ListSetting[ucValue1.SelectedIndex].Value;
            }
        }
        private void ucValue2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DatatypeSetting == 2 && ucValue2.SelectedIndex >= 0)
            {
                ValueSetting = ListSetting[ucValue2.SelectedIndex].Value;
            }
        }
        /// <summary>
        /// Rounds the entered integer down to a multiple of IncSetting. IncSetting is the divisor,
        /// so it must convert to a non-zero integer. For example, with 17 and a step of 5, the
        /// remainder is 2, so ValueSetting becomes "15" and ValueInt becomes 15. Because C# % keeps
        /// the sign of the left operand, a negative value gives a remainder of 0 or less and is
        /// stored as entered.
        /// </summary>
        private void ucValue3_LostFocus(object sender, RoutedEventArgs e)
        {
            int remainder = 0;

            if (ucValue3.Value.HasValue)
            {
                if (DatatypeSetting == 3 || DatatypeSetting == 4)
                {
                    remainder = ((int)ucValue3.Value.Value) % Convert.ToInt32(IncSetting);
                    if (remainder > 0)
                    {
                        ValueSetting = (((int)ucValue3.Value.Value) - remainder).ToString(CultureInfo.CurrentCulture);
                        ValueInt = Convert.ToInt32(ValueSetting, CultureInfo.CurrentCulture);
                    }
                    else
                    {
                        // This branch leaves ValueInt untouched and stores only the string.
                        ValueSetting = ucValue3.Value.ToString();
                    }
                }
            }
        }
        /// <summary>
        /// Runs on Loaded and on LostFocus, not on every keystroke, although ValueSetting itself
        /// updates per keystroke. A null or empty pattern, or empty text, counts as valid.
        /// </summary>
        private void FieldValidationTextBox(object sender, RoutedEventArgs e)
        {
            // Whichever text box raised the event supplies the text, but only ucValue0 receives
            // the valid or invalid styling.
            System.Windows.Controls.TextBox t = (System.Windows.Controls.TextBox)sender;
            if (ValidateSetting != null && ValidateSetting.Length > 0 && t.Text.Length > 0)
            {
                // The pattern is rebuilt on every call and ignores case. IsMatch succeeds if the
                // pattern matches anywhere in the text, unless the pattern itself anchors with ^
                // and $.
                Regex validationRegex = new Regex(ValidateSetting, RegexOptions.Compiled | RegexOptions.IgnoreCase);
                if (validationRegex.IsMatch(t.Text))
                {
                    //Returned Matched
                    IsValidDataSetting = true;
                    ucValue0.Background = null;
                    ucValue0.ToolTip = null;
                }
                else
                {
                    //Returned No Match
                    IsValidDataSetting = false;
                    // A light red background and a tooltip mark the invalid entry, and
                    // IsValidDataSetting lets the host block an update.
                    ucValue0.Background = new SolidColorBrush(Color.FromRgb(255, 205, 210));
                    ucValue0.ToolTip = "The entered text is not valid and should be corrected before updating the device.";
                }
            }
            else
            {
                //Returned Matched
                IsValidDataSetting = true;
                ucValue0.Background = null;
                ucValue0.ToolTip = null;
            }
        }
        /// <summary>
        /// The stored value comes from ucValue5b's text. The dimmed ucValue5a foreground is then
        /// restored through the "MaterialDesignBody" resource key, so it follows later theme
        /// changes.
        /// </summary>
        private void ucValue5b_LostFocus(object sender, RoutedEventArgs e)
        {
            ValueSetting = ucValue5b.Text;
            ucValue5a.SetResourceReference(Control.ForegroundProperty, "MaterialDesignBody");
        }
        /// <summary>
        /// Dims ucValue5a while ucValue5b has focus. The paired lost-focus handler undoes this.
        /// </summary>
        private void ucValue5b_GotFocus(object sender, RoutedEventArgs e)
        {
            ucValue5a.Foreground = new SolidColorBrush(Colors.LightGray);
        }
        /// <summary>
        /// The value is only written when both ends are set, as "HH:mm - HH:mm" with zero-padded
        /// parts (for example "08:30 - 17:45"). This keeps the fixed positions the load code reads.
        /// The same string is built by whichever of the two pickers loses focus.
        /// </summary>
        private void UcValue6a_LostFocus(object sender, RoutedEventArgs e)
        {
            if (ucValue6a.SelectedDateTime.HasValue)
            {
                if (ucValue6b.SelectedDateTime.HasValue)
                {
                    if (ucValue6a.SelectedDateTime.HasValue)
                    {
                        if (ucValue6b.SelectedDateTime.HasValue)
                        {
                            ValueSetting = ucValue6a.SelectedDateTime.Value.Hour.ToString("D2") + ":" + ucValue6a.SelectedDateTime.Value.Minute.ToString("D2")
                                           + " - " + ucValue6b.SelectedDateTime.Value.Hour.ToString("D2") + ":" + ucValue6b.SelectedDateTime.Value.Minute.ToString("D2");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same formatting as UcValue6a_LostFocus, so the range is saved after editing either end.
        /// </summary>
        private void UcValue6b_LostFocus(object sender, RoutedEventArgs e)
        {
            if (ucValue6a.SelectedDateTime.HasValue)
            {
                if (ucValue6b.SelectedDateTime.HasValue)
                {
                    if (ucValue6a.SelectedDateTime.HasValue)
                    {
                        if (ucValue6b.SelectedDateTime.HasValue)
                        {
                            ValueSetting = ucValue6a.SelectedDateTime.Value.Hour.ToString("D2") + ":" + ucValue6a.SelectedDateTime.Value.Minute.ToString("D2")
                                           + " - " + ucValue6b.SelectedDateTime.Value.Hour.ToString("D2") + ":" + ucValue6b.SelectedDateTime.Value.Minute.ToString("D2");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Stores the switch state as the same "1"/"0" text the load code compares against.
        /// </summary>
        private void ucValue7_LostFocus(object sender, RoutedEventArgs e)
        {
            ValueSetting = (ucValue7.IsOn) ? "1" : "0";
        }
        /// <summary>
        /// Rebuilds the whole "mask, time" string from both editors. For example, Monday and Friday
        /// with 19:30 give "34, 7:30 PM". With no days selected the mask is 0, and with no time
        /// picked the text falls back to "12:00 PM".
        /// </summary>
        private void ucValue10b_LostFocus(object sender, RoutedEventArgs e)
        {
            int dayMask = 0;
            string timeText = "12:00 PM";

            foreach (DayOfTheWeek day in ucValue10a.SelectedItems)
            {
                dayMask = dayMask + day.DayValue;
            }

            if (ucValue10b.SelectedDateTime.HasValue)
            {
                if (ucValue10b.SelectedDateTime.HasValue)
                {
                    if (ucValue10b.SelectedDateTime.HasValue)
                    {
                        if (ucValue10b.SelectedDateTime.HasValue)
                        {
                            // Written in the "h:mm AM/PM" shape the load parser reads, whatever the
                            // current culture.
                            timeText = ucValue10b.SelectedDateTime.Value.ToString("h:mm tt", CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            ValueSetting = dayMask.ToString() + ", " + timeText;
        }
        /// <summary>
        /// Stores the number's default string form, which uses the current culture's decimal
        /// separator.
        /// </summary>
        private void ucValue11_LostFocus(object sender, RoutedEventArgs e)
        {
            ValueSetting = ucValue11.Value.ToString();
        }
        /// <summary>
        /// Does the same as ucValue10b_LostFocus, so a change to the days alone is saved without
        /// touching the time picker.
        /// </summary>
        private void ucValue10a_LostFocus(object sender, RoutedEventArgs e)
        {
            int dayMask = 0;
            string timeText = "12:00 PM";

            foreach (DayOfTheWeek day in ucValue10a.SelectedItems)
            {
                dayMask = dayMask + day.DayValue;
            }

            if (ucValue10b.SelectedDateTime.HasValue)
            {
                if (ucValue10b.SelectedDateTime.HasValue)
                {
                    if (ucValue10b.SelectedDateTime.HasValue)
                    {
                        if (ucValue10b.SelectedDateTime.HasValue)
                        {
                            // Uses the same invariant "h:mm tt" shape as ucValue10b_LostFocus, so
                            // the load parser can read it back.
                            timeText = ucValue10b.SelectedDateTime.Value.ToString("h:mm tt", CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            // For example, Sunday (1) plus Saturday (64) at 06:00 gives "65, 6:00 AM".
            ValueSetting = dayMask.ToString() + ", " + timeText;
        }

        #endregion
    }
}
