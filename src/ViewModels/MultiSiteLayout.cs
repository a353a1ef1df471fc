/*
 * Holds a named layout with creation and last-access timestamps, and raises PropertyChanged from
 * each setter so that bound views refresh when any of the three values changes.
 */
using System;
using System.ComponentModel;

namespace UniversalDeviceApplication.ViewModels
{
    public class MultiSiteLayout : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _Name { get; set; }
        public string Name
        {
            get { return _Name; }
            set { _Name = value; OnPropertyChanged("Name");}
        }

        /// <summary>
        /// Both timestamps start at the local time when the instance is created, so a new layout
        /// reads as created and accessed now until a setter replaces them.
        /// </summary>
        private DateTime _CreatedDate = DateTime.Now;
        public DateTime CreatedDate
        {
            get { return this._CreatedDate; }
            set { this._CreatedDate = value; OnPropertyChanged("CreatedDate"); }
        }

        private DateTime _LastAccessedDate = DateTime.Now;
        public DateTime LastAccessedDate
        {
            get { return this._LastAccessedDate; }
            set { this._LastAccessedDate = value; OnPropertyChanged("LastAccessedDate"); }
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
