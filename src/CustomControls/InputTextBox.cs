/*
 * A TextBox where Return does not insert a line break, with its text centred vertically, for
 * one-line entry.
 */
using System.Windows.Controls;

namespace RedisAssistant.CustomControls
{
    /// <summary>
    /// A one-line input box.
    /// </summary>
    public class InputTextBox : TextBox
    {
        public InputTextBox()
        {
            AcceptsReturn = false;
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
        }
    }
}
