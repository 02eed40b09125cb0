/*
 * Pairs a display name with a value of any type and an enabled flag, as one entry of a combo box.
 */
using MyNetLibrary.ViewModel;

namespace Library.Model
{
    public class ComboBoxItem<T> : ViewModelBase
    {
        public string Name
        {
            get;
            set;
        }
        public T Value
        {
            get;
            set;
        }
        public bool IsEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Items are enabled unless the caller passes false.
        /// </summary>
        public ComboBoxItem(string name, T value, bool isEnabled = true)
        {
            Name = name; Value = value; IsEnabled = isEnabled;
        }

    }


}
