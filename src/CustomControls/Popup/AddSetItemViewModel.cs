/*
 * Holds the editable state of a popup that adds one item: a busy flag, a status message with its
 * colour, and the item text. Each value sits in a backing field and is written through the base
 * SetField helper.
 */
using RedisAssistant.ViewModels;
using System.Windows;

namespace RedisAssistant.CustomControls.Popup
{
    public class AddSetItemViewModel : ViewModelBase
    {
        private bool _backgroundRunning = false;
        /// <summary>
        /// Starts as a hex colour string.
        /// </summary>
        private string _messageColor = "#62B543";
        private string _message = string.Empty;
        private string _itemValue = string.Empty;

        public bool BackgroundRunning { get { return _backgroundRunning; } set { SetField(ref _backgroundRunning, value); } }
        public string MessageColor { get { return _messageColor; } set { SetField(ref _messageColor, value); } }
        public string Message { get { return _message; } set { SetField(ref _message, value); } }
        public string ItemValue { get { return _itemValue; } set { SetField(ref _itemValue, value); } }


        public AddSetItemViewModel()
        {
        }
    }
}
