using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;
using UniversalDeviceApplication.Models;

namespace UniversalDeviceApplication.Views {
    /// <summary>
    /// Interaction logic for ConfigSettingsField.xaml
    /// </summary>
    public partial class ConfigSettingsField : UserControl, INotifyPropertyChanged {

        /// <summary>
        /// All properties are registered without metadata, so they start at type defaults: null for
        /// strings and the list, 0 for ints, false for bools. As a result DatatypeSetting selects
        /// the text box, and IsEditableSetting disables the input grid unless it is set.
        /// </summary>
        public static readonly DependencyProperty IdentSettingProperty =
            DependencyProperty.Register("IdentSetting", typeof(string), typeof(ConfigSettingsField), null);
        public static readonly DependencyProperty LabelSettingProperty =
            DependencyProperty.Register("LabelSetting", typeof(string), typeof(ConfigSettingsField), null);
        public static readonly DependencyProperty DatatypeSettingProperty =
            DependencyProperty.Register("DatatypeSetting", typeof(int), typeof(ConfigSettingsField), null);
        public static readonly DependencyProperty ValueSettingProperty =
            DependencyProperty.Register("ValueSetting", typeof(string), typeof(ConfigSettingsField), null);
        public static readonly DependencyProperty ValidateSettingProperty =
            DependencyProperty.Register("ValidateSetting", typeof(string), typeof(ConfigSettingsField), null);
        public static readonly DependencyProperty ListSettingProperty =
            DependencyProperty.Register("ListSetting", typeof(System.Collections.ObjectModel.ObservableCollection<Models.ConfigSettingsList>), typeof(ConfigSettingsField), null);
        public static readonly DependencyProperty MinSettingProperty =
            DependencyProperty.Register("MinSetting", typeof(int), typeof(ConfigSettingsField), null);
        public static readonly DependencyProperty MaxSettingProperty =
            DependencyProperty.Register("MaxSetting", typeof(int), typeof(ConfigSettingsField), null);
        public static readonly DependencyProperty IncSettingProperty =
            DependencyProperty.Register("IncSetting", typeof(int), typeof(ConfigSettingsField), null);
        public static readonly DependencyProperty IsValidDataSettingProperty =
            DependencyProperty.Register("IsValidDataSetting", typeof(bool), typeof(ConfigSettingsField), null);
        public static readonly DependencyProperty IsEditableSettingProperty =
            DependencyProperty.Register("IsEditableSetting", typeof(bool), typeof(ConfigSettingsField), null);

        private int _valueInt { get; set; }

        public int ValueInt {
            get { return _valueInt; }
            set {
                _valueInt = value;
                OnPropertyChanged("ValueInt");
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;


        public ConfigSettingsField() {
            InitializeComponent();
            (this.Content as FrameworkElement).DataContext = this;
            // Field kind and initial value are applied in Loaded, not when the properties change,
            // so changing DatatypeSetting afterwards does not swap the visible input.
            this.Loaded += ConfigSettingsField_Loaded;
        }

        /// <summary>
        /// DatatypeSetting picks the input: 0 pattern-checked text, 1 drop-down, 2 list, 3 number,
        /// 4 number shown as hex, 5 password. Any other value leaves every input collapsed.
        /// </summary>
        private void ConfigSettingsField_Loaded(object sender, RoutedEventArgs e) {
            int _valueint = -1;
            ucValue0.Visibility = (DatatypeSetting == 0 ? Visibility.Visible : Visibility.Collapsed);
            ucValue1.Visibility = (DatatypeSetting == 1 ? Visibility.Visible : Visibility.Collapsed);
            ucValue2.Visibility = (DatatypeSetting == 2 ? Visibility.Visible : Visibility.Collapsed);
            ucValue3.Visibility = (DatatypeSetting == 3 || DatatypeSetting== 4 ? Visibility.Visible : Visibility.Collapsed);
            ucValue5a.Visibility = (DatatypeSetting == 5 ? Visibility.Visible : Visibility.Collapsed);
            ucValue5b.Visibility = (DatatypeSetting == 5 ? Visibility.Visible : Visibility.Collapsed);

            if (DatatypeSetting == 1) {
                ucValue1.ItemsSource = ListSetting;
                ucValue1.SelectedIndex = ListValue2Index(ListSetting,ValueSetting);
            }
            if (DatatypeSetting == 2) {
                ucValue2.ItemsSource = ListSetting;
                ucValue2.SelectedIndex = ListValue2Index(ListSetting,ValueSetting);
            }
            if (DatatypeSetting == 3 || DatatypeSetting== 4) {
                // The stored text is parsed as decimal even for type 4; empty or unparsable text
                // leaves ValueInt at its previous value.
                if (ValueSetting != null && ValueSetting != "" && int.TryParse(ValueSetting,out _valueint)) {
                    ValueInt = _valueint;
                }
            }
            if (DatatypeSetting == 4) {
                // X1 formats in hexadecimal with at least one digit, e.g. 26 shows as 1A.
                ucValue3.StringFormat = "X1";
            }
            if (DatatypeSetting == 5 && ValueSetting != null && ValueSetting != "") {
                ucValue5a.Password = ValueSetting;
            }
        }

        public string IdentSetting {
            get { return (string)GetValue(IdentSettingProperty); }
            set {
                SetValueDp(IdentSettingProperty, value);
            }
        }
        public string LabelSetting {
            get { return (string)GetValue(LabelSettingProperty); }
            set {
                SetValueDp(LabelSettingProperty, value);
            }
        }
        public int DatatypeSetting {
            get { return (int)GetValue(DatatypeSettingProperty); }
            set {
                SetValueDp(DatatypeSettingProperty, value);
            }
        }
        public string ValueSetting {
            get { return (string)GetValue(ValueSettingProperty); }
            set {
                SetValueDp(ValueSettingProperty, value);
            }
        }
        public string ValidateSetting {
            get { return (string)GetValue(ValidateSettingProperty); }
            set {
                SetValueDp(ValidateSettingProperty, value);
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<ConfigSettingsList> ListSetting {
            get { return (System.Collections.ObjectModel.ObservableCollection<ConfigSettingsList>)GetValue(ListSettingProperty); }
            set {
                SetValueDp(ListSettingProperty, value);
            }
        }
        public int MinSetting {
            get { return (int)GetValue(MinSettingProperty); }
            set {
                SetValueDp(MinSettingProperty, value);
            }
        }
        public int MaxSetting {
            get { return (int)GetValue(MaxSettingProperty); }
            set {
                SetValueDp(MaxSettingProperty, value);
            }
        }
        public int IncSetting {
            get { return (int)GetValue(IncSettingProperty); }
            set {
                SetValueDp(IncSettingProperty, value);
            }
        }
        public bool IsValidDataSetting {
            get { return (bool)GetValue(IsValidDataSettingProperty); }
            set {
                SetValueDp(IsValidDataSettingProperty, value);
            }
        }
        public bool IsEditableSetting {
            get { return (bool)GetValue(IsEditableSettingProperty); }
            set {
                SetValueDp(IsEditableSettingProperty, value);
            }
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so this must be called directly
        /// from that property's setter for the notification to carry the right name.
        /// </summary>
        private void SetValueDp(DependencyProperty property, object value,
            [CallerMemberName] String p = null) {
            SetValue(property, value);
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(p));
            }
        }

        protected void OnPropertyChanged(string name) {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Returns the index of the last item whose Value equals ValueText, so with duplicates the
        /// later entry wins. Returns -1 for a null or empty list, empty text, or no match.
        /// </summary>
        private int ListValue2Index(System.Collections.ObjectModel.ObservableCollection<ConfigSettingsList> ListArray, string ValueText) {
            int __itemindex = -1;
            int __i = 0;
            if (ListArray != null && ListArray.Count>0 && ValueText != "") {
                foreach (Models.ConfigSettingsList __item in ListArray) {
                    if (__item.Value == ValueText) { __itemindex = __i; }
                    __i++;
                }
            }
            return __itemindex;
        }

        private void ucValue1_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (DatatypeSetting==1) {
                ValueSetting = ListSetting[ucValue1.SelectedIndex].Value;
            }
        }

        private void ucValue2_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (DatatypeSetting == 2) {
                ValueSetting = ListSetting[ucValue2.SelectedIndex].Value;
            }
        }

        private void ucValue3_LostFocus(object sender, RoutedEventArgs e) {
            int _valueint = 0;
            if (DatatypeSetting==3 || DatatypeSetting==4) {
                // round down to increment value
                _valueint = ((int)(ucValue3.Value) % IncSetting);
                if (_valueint>0) {
                    ValueSetting = ((int)(ucValue3.Value - _valueint)).ToString();
                    ValueInt = Convert.ToInt32(ValueSetting);
                } else {
                    ValueSetting = (ucValue3.Value).ToString();
                }
            }
        }

        /// <summary>
        /// Runs on Loaded as well as LostFocus, so a preloaded value is flagged as soon as it
        /// appears. No pattern or empty text counts as valid. IsMatch is unanchored, so a pattern
        /// needs ^ and $ to check the whole text.
        /// </summary>
        private void FieldValidationTextBox(object sender, RoutedEventArgs e) {
            TextBox _txt = (System.Windows.Controls.TextBox)sender;
            if (ValidateSetting!=null && ValidateSetting != "" && _txt.Text !="") {
                Regex _search = new Regex(ValidateSetting, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                if (_search.IsMatch(_txt.Text)) {
                    IsValidDataSetting = true;
                    ucValue0.Background = null;
                    ucValue0.ToolTip = null;
                } else {
                    IsValidDataSetting = false;
                    ucValue0.Background = new SolidColorBrush(Color.FromRgb(255, 205, 210));
                    ucValue0.ToolTip = "The entered text is not valid and should be corrected before updating the device.";
                }
            } else {
                IsValidDataSetting = true;
                ucValue0.Background = null;
                ucValue0.ToolTip = null;
            }
        }

        /// <summary>
        /// ucValue5b sits over the PasswordBox in the same cell with a transparent background. Text
        /// typed there becomes ValueSetting when focus leaves, and the PasswordBox text returns to
        /// the theme body colour.
        /// </summary>
        private void ucValue5b_LostFocus(object sender, RoutedEventArgs e) {
            ValueSetting = ucValue5b.Text;
            ucValue5a.SetResourceReference(Control.ForegroundProperty, "MaterialDesignBody");
        }

        private void ucValue5b_GotFocus(object sender, RoutedEventArgs e) {
            // Greys the PasswordBox text while the overlay is being edited.
            ucValue5a.Foreground = new SolidColorBrush(Colors.LightGray);
        }
    }
}
