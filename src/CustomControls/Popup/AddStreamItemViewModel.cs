/*
 * Holds the editable state of a popup that adds a stream entry: a busy flag, a status message and
 * colour, an entry ID and the entry value. Each is stored in a backing field and assigned through
 * the base SetField helper.
 */
using RedisAssistant.ViewModels;

namespace RedisAssistant.CustomControls.Popup
{
    public class AddStreamItemViewModel : ViewModelBase
    {
        private bool _backgroundRunning = false;
        private string _messageColor = "#62B543";
        private string _message = string.Empty;            
        /// <summary>
        /// Unlike the other text fields, the ID starts as "*" rather than empty.
        /// </summary>
        private string _messageId = "*";
        private string _messageValue = string.Empty;

        public bool BackgroundRunning { get { return _backgroundRunning; } set { SetField(ref _backgroundRunning, value); } }
        public string MessageColor { get { return _messageColor; } set { SetField(ref _messageColor, value); } }
        public string Message { get { return _message; } set { SetField(ref _message, value); } }
        public string MessageId { get { return _messageId; } set { SetField(ref _messageId, value); } }
        public string MessageValue { get { return _messageValue; } set { SetField(ref _messageValue, value); } }


        public AddStreamItemViewModel()
        {
        }
    }
}
