using System.Windows.Controls;

namespace RedisAssistant.CustomControls.Popup
{
    /// <summary>
    /// The popup view of AddStreamItemViewModel.
    /// </summary>
    public partial class AddStreamItemView : UserControl
    {
        public AddStreamItemView()
        {
            InitializeComponent();
        }
    }
}
