/*
 * Holds the bindable state of a window that lists keys from a chosen database: a status message,
 * the databases and keys shown, a key total, the selected database number and a busy flag. Scalar
 * setters go through the base class's SetField. The two collections are created once and never
 * replaced, so bound views follow adds and removals.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using RedisAssistant.ViewModels;
using log4net;
using StackExchange.Redis;

namespace RedisAssistant.Views
{
    public class DeleteKeysWindowViewModel : ViewModelBase
    {
        private string _msg = string.Empty;

        public string Msg
        {
            get { return _msg; }
            set { SetField(ref _msg, value); }
        }
        public ObservableCollection<DatabaseModel> Databases { get; } = new ObservableCollection<DatabaseModel>();
        /// <summary>
        /// Get-only, so callers refill this instance with Clear and Add rather than assigning a new
        /// one.
        /// </summary>
        public ObservableCollection<KeyViewModel> Keys { get; } = new ObservableCollection<KeyViewModel>();
        private long _totalKeys;
        public long TotalKeys
        {
            get
            {
                return _totalKeys;
            }
            set
            {
                SetField(ref _totalKeys, value);
            }
        }

        private int _selectedDbNumber;

        public int SelectedDbNumber
        {
            get
            {
                return _selectedDbNumber;
            }
            set
            {
                SetField(ref _selectedDbNumber, value);
            }
        }
        private bool _backgroundRunning;

        public bool BackgroundRunning
        {
            get
            {
                return _backgroundRunning;
            }
            set
            {
                SetField(ref _backgroundRunning, value);
            }
        }
    }
    public class KeyViewModel : ViewModelBase
    {
        /// <summary>
        /// Key bytes are kept as bytes, so names that are not valid text stay unaltered here.
        /// </summary>
        private byte[] _name;

        public byte[] Name
        {
            get { return _name; }
            set { SetField(ref _name, value); }
        }

        /// <summary>
        /// Decoded again on every read. Invalid UTF-8 bytes become replacement characters, and Name
        /// must be set before this is read.
        /// </summary>
        public string StringName => Encoding.UTF8.GetString(Name);

        private string _type;

        public string Type
        {
            get { return _type; }
            set { SetField(ref _type, value); }
        }
    }
}
