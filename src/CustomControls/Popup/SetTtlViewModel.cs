/*
 * State for the set-TTL dialog, exposed as bindable properties whose setters go through SetField.
 * It holds the TTL value, a flag for background work, and a status message with its color string.
 */
using RedisAssistant.ViewModels;

namespace RedisAssistant.CustomControls.Popup
{
    /// <summary>
    /// View model for set ttl dialog
    /// </summary>
    public class SetTtlViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts at -1 until a value is entered.
        /// </summary>
        private long _ttl = -1;
        private bool _backgroundRunning = false;
        /// <summary>
        /// Initial color string for the status message; the message itself starts empty.
        /// </summary>
        private string _addNewKeyMessageColor = "#62B543";
        private string _addNewKeyMessage = string.Empty;

        public long Ttl
        {
            get => _ttl; set => SetField(ref _ttl, value, nameof(Ttl));
        }   

        public bool BackgroundRunning
        {
            get
            {
                return _backgroundRunning;
            }
            set
            {
                SetField(ref _backgroundRunning, value, nameof(BackgroundRunning));
            }
        }

        public string AddNewKeyMessageColor
        {
            get => _addNewKeyMessageColor;
            set => SetField(ref _addNewKeyMessageColor, value, nameof(AddNewKeyMessageColor));
        }

        public string AddNewKeyMessage
        {
            get => _addNewKeyMessage;
            set => SetField(ref _addNewKeyMessage, value, nameof(AddNewKeyMessage));
        }        
    }
}
