using System.Windows.Controls;

namespace RedisAssistant.CustomControls.Popup
{
    /// <summary>
    /// The popup view of AddListItemViewModel.
    /// </summary>
    public partial class AddListItemView : UserControl
    {
        public AddListItemView()
        {
            InitializeComponent();
        }
    }
}
