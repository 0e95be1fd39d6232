using System.Windows.Controls;

namespace RedisAssistant.CustomControls.Popup
{
    /// <summary>
    /// The popup view of SetTtlViewModel.
    /// </summary>
    public partial class SetTtlView : UserControl
    {
        public SetTtlView()
        {
            InitializeComponent();
        }
    }
}
