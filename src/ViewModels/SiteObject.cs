/*
 * Represents one node in a tree of network devices and folders, holding address, firmware, update
 * progress, status flags and column widths as properties that views can bind to. Most setters
 * store the value and raise PropertyChanged with the property's name, while SiteObjectID,
 * IsFolder, ImageSource and SiteObjects raise nothing. Status, IsUnknownState and IsCopying share
 * one rule that derives the idle flag, and each of their setters raises IsIdle so that a bound
 * view rereads it. Setting LocalConfigPath to a non-null value also switches IsConfigFilePresent
 * on.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace UniversalDeviceApplication.ViewModels
{
    public class SiteObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public int SiteObjectID { get; set; }

        private string _Name { get; set; }
        public string Name
        {
            get { return _Name; }
            set { _Name = value; OnPropertyChanged("Name"); }
        }

        public bool IsFolder { get; set; }

        private bool _isSelected { get; set; }
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        private bool _isExpanded { get; set; }
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { _isExpanded = value; OnPropertyChanged("IsExpanded"); }
        }

        public string ImageSource {get; set;}

        private int _DeviceType { get; set; }
        public int DeviceType 
        {
            get { return _DeviceType;}
            set { _DeviceType = value; OnPropertyChanged("DeviceType"); }
        }

        private string _IPaddress { get; set; }
        public string IPaddress
        {
            get { return _IPaddress; }
            set
            {
                _IPaddress = value; OnPropertyChanged("IPaddress");

            }
        }

        private int _Port { get; set; }

        public int Port
        {
            get { return _Port; }
            set { _Port = value; OnPropertyChanged("Port"); }
        }

        private string _Hostname { get; set; }
        public string Hostname
        {
            get { return _Hostname; }
            set { _Hostname = value; OnPropertyChanged("Hostname"); }
        }

        private string _DeviceNameLine1 { get; set; }
        public string DeviceNameLine1
        {
            get { return _DeviceNameLine1; }
            set { _DeviceNameLine1 = value; OnPropertyChanged("DeviceNameLine1"); }
        }

        private string _DeviceNameLine2 { get; set; }
        public string DeviceNameLine2
        {
            get { return _DeviceNameLine2; }
            set { _DeviceNameLine2 = value; OnPropertyChanged("DeviceNameLine2"); }
        }

        private string _Model { get; set; }

        public string Model
        {
            get { return _Model; }
            set { _Model = value; OnPropertyChanged("Model"); }
        }

        private string _MAC { get; set; }

        public string MAC
        {
            get { return _MAC; }
            set { _MAC = value; OnPropertyChanged("MAC"); }
        }

        private string _FirmwareVersion { get; set; }

        public string FirmwareVersion
        {
            get { return _FirmwareVersion; }
            set { _FirmwareVersion = value; OnPropertyChanged("FirmwareVersion"); }
        }

        
        /// <summary>
        /// Cached result of the idle rule, which the setters of Status, IsUnknownState and
        /// IsCopying recompute whenever they change. Starts true, matching a new object whose
        /// status is 0 and whose unknown and copying flags are false.
        /// </summary>
        bool _isIdle = true;

        private int _status { get; set; }
        public int Status
        {
            get { return _status; }
            set 
            { _status = value;

             // The object is idle when the status is 0 and neither the unknown flag nor the
             // copying flag is set, or whenever the status is from 1000 to 1999 regardless of the
             // flags. For example, 0 with both flags false gives true, 1500 gives true, and 999
             // and 2000 give false. This check runs before _isUnknownState is updated below, so it
             // sees the flag left by the previous status or by IsUnknownState.
             if (!_isUnknownState && !_isCopying && _status == 0)
                _isIdle = true;
             else if (_status > 999 && _status <= 1999)
                    _isIdle = true;
             else
                _isIdle = false;

             // Only the exact values 99 and 999 mark the unknown state. Any other status clears
             // the flag, including one that was set directly through IsUnknownState.
             if (_status == 99 || _status == 999)
                _isUnknownState = true;
             else
                _isUnknownState = false;

                // IsIdle and IsUnknownState are raised as well because both can change with the
                // status, and the IsIdle getter applies the rule again with the updated unknown
                // flag.
                OnPropertyChanged("Status");
                OnPropertyChanged("IsIdle");
                OnPropertyChanged("IsUnknownState");
            }
        }

        private bool _SP2Master { get; set; }

        public bool SP2Master
        {
            get { return _SP2Master; }
            set { _SP2Master = value; OnPropertyChanged("SP2Master"); }
        }
        

        /// <summary>
        /// The getter applies the same rule as the setters of Status, IsUnknownState and IsCopying
        /// on every read, so a value written through the setter is replaced by the computed one on
        /// the next read.
        /// </summary>
        public bool IsIdle
        {
            get 
            {
                if (!_isUnknownState && !_isCopying && _status == 0)
                    _isIdle = true;
                else if (_status > 999 && _status <= 1999)
                    _isIdle = true;
                else
                    _isIdle = false;

                return _isIdle; 
            }
            set
            {
                _isIdle = value; OnPropertyChanged("IsIdle"); 
            }
        }

        /// <summary>
        /// Starts at the local time of construction, so a new object reads as contacted now until a
        /// setter assigns another time.
        /// </summary>
        private DateTime _lastContact = DateTime.Now;
        public DateTime LastContact
        {
            get { return _lastContact; }
            set { _lastContact = value; OnPropertyChanged("LastContact"); }
        }

        /// <summary>
        /// Child objects of the same type, created empty so that callers can add to it without a
        /// null check. Adding or removing children raises the collection's own change events, but
        /// assigning a new collection raises no PropertyChanged.
        /// </summary>
        public ObservableCollection<SiteObject> SiteObjects { get; set; } = new ObservableCollection<SiteObject>();

        bool _isUnknownState;
        public bool IsUnknownState
        {
            get 
            { return _isUnknownState; }
            set
            {
                _isUnknownState = value;

                // Recomputes the idle flag with the new unknown value. Setting it true makes the
                // object not idle unless the status is from 1000 to 1999.
                if (!_isUnknownState && !_isCopying && _status == 0)
                    _isIdle = true;
                else if (_status > 999 && _status <= 1999)
                    _isIdle = true;
                else
                    _isIdle = false;

                OnPropertyChanged("IsUnknownState");
                OnPropertyChanged("IsIdle");
            }
        }

        
        bool _isCopying;
        public bool IsCopying
        {
            get
            { return _isCopying; }
            set
            {
                _isCopying = value;

                // Copying blocks the status-0 idle case in the same way. For example, status 0
                // with copying true gives not idle, while status 1200 stays idle.
                if (!_isUnknownState && !_isCopying && _status == 0)
                    _isIdle = true;
                else if (_status > 999 && _status <= 1999)
                    _isIdle = true;
                else
                    _isIdle = false;

                OnPropertyChanged("IsCopying");
                OnPropertyChanged("IsIdle");
            }
        }

        private int _UpdateTime { get; set; }

        public int UpdateTime
        {
            get { return _UpdateTime; }
            set { _UpdateTime = value; OnPropertyChanged("UpdateTime"); }
        }

        string _LocalConfigPath;
        public string LocalConfigPath
        {
            get
            { return _LocalConfigPath; }
            set
            {
                _LocalConfigPath = value;

                // Any non-null path, including an empty string, marks the config file as present.
                // Assigning null leaves IsConfigFilePresent unchanged, so clearing that flag needs
                // its own setter call.
                if (_LocalConfigPath != null)
                {
                    _isConfigFilePresent = true;
                    OnPropertyChanged("IsConfigFilePresent");
                }
                OnPropertyChanged("LocalConfigPath");

            }
        }

        /// <summary>
        /// Defaults to DateTime.MinValue because the backing value has no initializer, unlike
        /// LastContact, which starts at DateTime.Now.
        /// </summary>
        private DateTime _LocalConfigDate { get; set; }
        public DateTime LocalConfigDate
        {
            get { return _LocalConfigDate; }
            set { _LocalConfigDate = value; OnPropertyChanged("LocalConfigDate"); }
        }

        bool _isConfigFilePresent = false;
        public bool IsConfigFilePresent
        {
            get
            { return _isConfigFilePresent; }
            set
            {
                _isConfigFilePresent = value;
                OnPropertyChanged("IsConfigFilePresent");

            }
        }

        bool _flagForDelete= false;
        public bool FlagForDelete
        {
            get
            { return _flagForDelete; }
            set
            {
                _flagForDelete = value;
                OnPropertyChanged("FlagForDelete");

            }
        }


        bool _iPAddressWarning= false;
        public bool IPAddressWarning
        {
            get
            { return _iPAddressWarning; }
            set
            {
                _iPAddressWarning = value;
                OnPropertyChanged("IPAddressWarning");

            }
        }

        bool _flagForUpdate = false;
        public bool FlagForUpdate
        {
            get
            { return _flagForUpdate; }
            set
            {
                _flagForUpdate = value;
                OnPropertyChanged("FlagForUpdate");
            }
        }

        bool _isUpdateStarted = false;
        public bool IsUpdateStarted
        {
            get
            { return _isUpdateStarted; }
            set
            {
                _isUpdateStarted = value;
                OnPropertyChanged("IsUpdateStarted");
            }
        }

        bool _SkipOver = false;
        public bool SkipOver
        {
            get
            { return _SkipOver; }
            set
            {
                _SkipOver = value;
                OnPropertyChanged("SkipOver");
            }
        }

        int _SkipOverCount = 0;
        public int SkipOverCount
        {
            get
            { return _SkipOverCount; }
            set
            {
                _SkipOverCount = value;
                OnPropertyChanged("SkipOverCount");
            }
        }

        /// <summary>
        /// Also defaults to DateTime.MinValue until a caller assigns a start time.
        /// </summary>
        private DateTime _UpdateStartTime { get; set; }
        public DateTime UpdateStartTime
        {
            get { return _UpdateStartTime; }
            set { _UpdateStartTime = value; OnPropertyChanged("UpdateStartTime"); }
        }


        private string _UpdateStatusMessage { get; set; }
        public string UpdateStatusMessage
        {
            get { return _UpdateStatusMessage; }
            set { _UpdateStatusMessage = value; OnPropertyChanged("UpdateStatusMessage"); }
        }

        /// <summary>
        /// The setter stores any long value without clamping it to a range.
        /// </summary>
        private long _UpdatePercentage { get; set; }

        public long UpdatePercentage
        {
            get { return _UpdatePercentage; }
            set { _UpdatePercentage = value; OnPropertyChanged("UpdatePercentage"); }
        }


        /// <summary>
        /// Six column widths are stored on each object as WPF GridLength values, and each width
        /// raises its own property name, so a bound view can size its columns from this object.
        /// </summary>
        private GridLength _colWidth1 { get; set; }
        public GridLength ColWidth1
        {
            get { return _colWidth1; }
            set { _colWidth1 = value; OnPropertyChanged("ColWidth1"); }
        }

        private GridLength _colWidth2 { get; set; }
        public GridLength ColWidth2
        {
            get { return _colWidth2; }
            set { _colWidth2 = value; OnPropertyChanged("ColWidth2"); }
        }
        private GridLength _colWidth3 { get; set; }
        public GridLength ColWidth3
        {
            get { return _colWidth3; }
            set { _colWidth3 = value; OnPropertyChanged("ColWidth3"); }
        }
        private GridLength _colWidth4 { get; set; }
        public GridLength ColWidth4
        {
            get { return _colWidth4; }
            set { _colWidth4 = value; OnPropertyChanged("ColWidth4"); }
        }

        private GridLength _colWidth5 { get; set; }
        public GridLength ColWidth5
        {
            get { return _colWidth5; }
            set { _colWidth5 = value; OnPropertyChanged("ColWidth5"); }
        }

        private GridLength _colWidth6 { get; set; }
        public GridLength ColWidth6
        {
            get { return _colWidth6; }
            set { _colWidth6 = value; OnPropertyChanged("ColWidth6"); }
        }

        /// <summary>
        /// Copies the event delegate to a local before the null check, so a handler removed between
        /// the check and the call cannot cause a null reference. With no subscribers, nothing is
        /// raised.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
