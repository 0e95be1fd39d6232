/*
 * Holds the editable state of a popup for adding one list item: the item text, a status message
 * with its color, a busy flag and two insert-position flags. Every property setter passes its
 * backing field to SetField from ViewModelBase.
 */
using RedisAssistant.ViewModels;

namespace RedisAssistant.CustomControls.Popup
{
    public class AddListItemViewModel : ViewModelBase
    {
        public bool BackgroundRunning
        {
            get { return _backgroundRunning; }
            set { SetField(ref _backgroundRunning, value); }
        }
        /// <summary>
        /// Kept as a string; it starts out as a "#RRGGBB" hex value.
        /// </summary>
        public string MessageColor
        {
            get { return _messageColor; }
            set { SetField(ref _messageColor, value); }
        }

        public string Message
        {
            get { return _message; }
            set { SetField(ref _message, value); }
        }

        public string ItemValue
        {
            get { return _itemValue; }
            set { SetField(ref _itemValue, value); }
        }


        /// <summary>
        /// TopInsert and BottomInsert are independent fields, so setting one here does not clear
        /// the other.
        /// </summary>
        public bool TopInsert
        {
            get { return _topInsert; }
            set { SetField(ref _topInsert, value); }
        }

        public bool BottomInsert
        {
            get { return _bottomInsert; }
            set { SetField(ref _bottomInsert, value); }
        }

        private bool _backgroundRunning = false;
        private string _messageColor = "#62B543";
        private string _message = string.Empty;
        private string _itemValue = string.Empty;
        private bool _topInsert = false;
        /// <summary>
        /// Bottom insertion is the only position enabled at start.
        /// </summary>
        private bool _bottomInsert = true;
    }
}
