namespace UniversalDeviceApplication.Models
{
    /// <summary>
    /// One day in the setting editor's day list: its name, its bit (Sunday 1 up to Saturday 64)
    /// and its picture.
    /// </summary>
    public class DayOfTheWeek
    {
        public string TheDay { get; set; }
        public int DayValue { get; set; }
        public string ImageSource { get; set; }
    }
}
