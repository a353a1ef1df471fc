/*
 * Holds a status report as a tree of sections, each with a title, its StatusStatus entries and
 * nested StatusData children, for a bound view. IsSelected, IsExpanded, ParentTitle and
 * IsValidJson notify on change; NeedsReboot, Title, Status and Sections don't.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.NetworkInformation;

namespace UniversalDeviceApplication.Models
{
    public class StatusData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public bool NeedsReboot { get; set; }
        public string Title { get; set; }
        public ObservableCollection<StatusStatus> Status { get; set; }
        public ObservableCollection<StatusData> Sections { get; set; }

        bool _isSelected { get; set; }
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }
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
        /// <summary>
        /// Starts true, like IsExpanded, so every new section counts as valid unless something
        /// marks it otherwise.
        /// </summary>
        bool _isValidJson { get; set; } = true;
        public bool IsValidJson
        {
            get => _isValidJson;
            set { _isValidJson = value; OnPropertyChanged(nameof(IsValidJson)); }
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
