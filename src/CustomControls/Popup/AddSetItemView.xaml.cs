using System.Windows.Controls;

namespace RedisAssistant.CustomControls.Popup
{
    /// <summary>
    /// The popup view of AddSetItemViewModel.
    /// </summary>
    public partial class AddSetItemView : UserControl
    {
        public AddSetItemView()
        {
            InitializeComponent();
        }
    }
}
