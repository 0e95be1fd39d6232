using System;
using System.Collections.ObjectModel;
using System.Text;
using RedisAssistant.ViewModels;

namespace RedisAssistant.Models
{
    /// <summary>
    /// A key as listed: its raw name, its type code ("STR", "HASH", "LIST", "SET", "ZSET", "STM"
    /// or "UNK") and, where read, its TTL, memory size, encoding and cluster node.
    /// </summary>
    public class RedisKeyModel : ViewModelBase
    {
        private bool _checkBoxSelected;
        private long _ttl = -1;
        private byte[] _name;

        public byte[] Name
        {
            get => _name;
            set
            {
                SetField(ref _name, value);
                OnPropertyChanged(nameof(StringName));
            }
        }

        public string StringName => System.Text.Encoding.UTF8.GetString(Name ?? Array.Empty<byte>());
        public string Type { get; set; }
        public string EndPoint { get; set; }
        public int EndPointIndex { get; set; }
        public long Size { get; set; }
        public string Encoding { get; set; }

        public bool CheckBoxSelected
        {
            get => _checkBoxSelected;
            set => SetField(ref _checkBoxSelected, value);
        }

        /// <summary>
        /// Seconds left, -1 for no expiry.
        /// </summary>
        public long Ttl
        {
            get => _ttl;
            set => SetField(ref _ttl, value);
        }
    }

    public class RedisStringModel : RedisKeyModel
    {
        private string _value = string.Empty;

        public string Value
        {
            get => _value;
            set => SetField(ref _value, value);
        }
    }

    /// <summary>
    /// A key whose items are read page by page: the loaded items, the cursor of the next page (-1
    /// when all are loaded), the item count and the item pattern.
    /// </summary>
    public class RedisCollectionModel<T> : RedisKeyModel
    {
        private long _cursor;
        private long _total;
        private string _pattern = "*";

        public ObservableCollection<T> Items { get; } = new ObservableCollection<T>();

        public long Cursor
        {
            get => _cursor;
            set => SetField(ref _cursor, value);
        }

        public long Total
        {
            get => _total;
            set => SetField(ref _total, value);
        }

        public string Pattern
        {
            get => _pattern;
            set => SetField(ref _pattern, value);
        }
    }

    public class RedisHashModel : RedisCollectionModel<HashItem>
    {
    }

    public class RedisListModel : RedisCollectionModel<ListItem>
    {
    }

    public class RedisSetModel : RedisCollectionModel<SetItem>
    {
    }

    public class RedisZSetModel : RedisCollectionModel<ZSetItem>
    {
        private bool _loadLonLat;

        /// <summary>
        /// When set, the members' geo positions are read with each page.
        /// </summary>
        public bool LoadLonLat
        {
            get => _loadLonLat;
            set => SetField(ref _loadLonLat, value);
        }
    }

    /// <summary>
    /// A folder of the key tree: one ':'-separated part of the names of the keys and folders in it.
    /// </summary>
    public class KeyFolderModel
    {
        public string Name { get; set; }
        public ObservableCollection<object> Children { get; } = new ObservableCollection<object>();
    }

    public class RedisStreamModel : RedisCollectionModel<StreamItem>
    {
        /// <summary>
        /// "-" for the first page, "(" and the last shown id after it, null when all are loaded.
        /// </summary>
        public string StreamCursor { get; set; } = "-";
    }
}
