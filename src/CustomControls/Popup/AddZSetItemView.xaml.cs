using System.Windows.Controls;

namespace RedisAssistant.CustomControls.Popup
{
    /// <summary>
    /// The popup view of AddZSetItemViewModel.
    /// </summary>
    public partial class AddZSetItemView : UserControl
    {
        public AddZSetItemView()
        {
            InitializeComponent();
        }
    }
}
