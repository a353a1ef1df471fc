/*
 * Holds a configuration tree for a bound view. Each ConfigData node carries a title, its own
 * ConfigSettings and child ConfigData sections nested to any depth. Each ConfigSettings is one
 * value with its limits and choices. Only properties whose setters call OnPropertyChanged notify
 * listeners; the plain auto-properties change silently, so a bound view won't refresh when they
 * are reassigned.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.NetworkInformation;

namespace UniversalDeviceApplication.Models
{
    public class ConfigData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public string Title { get; set; }
        public ObservableCollection<ConfigSettings> Settings { get; set; }
        /// <summary>
        /// Children use the same type, so nesting has no fixed depth; nothing in this class fills
        /// ParentTitle from that nesting.
        /// </summary>
        public ObservableCollection<ConfigData> Sections { get; set; }
        [JsonIgnoreSerialization]
        public List<int> Commands { get; set; }
        public string Region { get; set; }
        public string Zone { get; set; }

        bool _isSelected { get; set; }
        public bool IsSelected
        {
            get => _isSelected;
            // Raises the event on every assignment, even when the new value equals the old one.
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }
        /// <summary>
        /// Starts true, so a new node appears expanded until something sets it false.
        /// </summary>
        bool _isExpanded { get; set; } = true;
        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }
        string _parentTitle { get; set; }
        public string ParentTitle
        {
            get => _parentTitle;
            set { _parentTitle = value; OnPropertyChanged(nameof(ParentTitle)); }
        }
        public DateTime LastUserActivity
        {
            get => _lastUserActivity;
            set { _lastUserActivity = value; OnPropertyChanged(nameof(LastUserActivity)); }
        }
        public string Version
        {
            get => _version;
            set { _version = value; OnPropertyChanged(nameof(Version)); }
        }
        string _version { get; set; }
        /// <summary>
        /// A further ConfigData node kept apart from Sections, so code that walks Sections does not
        /// reach it.
        /// </summary>
        public ConfigData FeatureAccess { get; set; }

        /// <summary>
        /// Set from the local clock when the object is constructed, so a node that never records
        /// activity still reports its creation time.
        /// </summary>
        DateTime _lastUserActivity { get; set; } = DateTime.Now;

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the check and the call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    public class ConfigSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public string Ident { get; set; }
        public string Label { get; set; }
        public int Datatype { get; set; }
        string _value { get; set; }
        /// <summary>
        /// A null assignment is stored as an empty string, so null can be read only before the
        /// first set; for example, setting null and then reading gives "".
        /// </summary>
        public string Value
        {
            get => _value;
            set
            {
                // Don't allow NULL
                if (value != null)
                {
                    _value = value;
                }
                else
                {
                    _value = "";
                }
                OnPropertyChanged(nameof(Value));
            }
        }
        public string Validate { get; set; }
        public ObservableCollection<ConfigSettingsList> List { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double Inc { get; set; }
        public int Resolution { get; set; }
        public bool AllowCopy { get; set; }
        /// <summary>
        /// Editable and IsValidData both start true, so a new setting is editable and counts as
        /// valid until told otherwise.
        /// </summary>
        bool _editable { get; set; } = true;
        public bool Editable
        {
            get => _editable;
            set { _editable = value; OnPropertyChanged(nameof(Editable)); }
        }
        bool _isValidData { get; set; } = true;
        public bool IsValidData
        {
            get => _isValidData;
            set { _isValidData = value; OnPropertyChanged(nameof(IsValidData)); }
        }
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
