/*
 * Holds the editable state of a popup that adds a scored item: a busy flag, a status message and
 * colour, the item text and a numeric score, each assigned through the base SetField helper.
 */
using RedisAssistant.ViewModels;

namespace RedisAssistant.CustomControls.Popup
{
    public class AddZSetItemViewModel : ViewModelBase
    {
        private bool _backgroundRunning = false;
        private string _messageColor = "#62B543";
        private string _message = string.Empty;
        private string _itemValue = string.Empty;
        /// <summary>
        /// The score is a double that starts at 0, so an untouched form carries a zero score.
        /// </summary>
        private double _score = 0;

        public bool BackgroundRunning { get { return _backgroundRunning; } set { SetField(ref _backgroundRunning, value); } }
        public string MessageColor { get { return _messageColor; } set { SetField(ref _messageColor, value); } }
        public string Message { get { return _message; } set { SetField(ref _message, value); } }
        public string ItemValue { get { return _itemValue; } set { SetField(ref _itemValue, value); } }
        public double Score { get { return _score; } set { SetField(ref _score, value); } }


        public AddZSetItemViewModel()
        {
        }
    }
}
