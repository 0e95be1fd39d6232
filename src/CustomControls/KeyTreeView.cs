using System.Windows.Controls;

namespace RedisAssistant.CustomControls
{
    /// <summary>
    /// The tree that lists a server's keys when keys are shown as a tree.
    /// </summary>
    public class KeyTreeView : TreeView
    {
    }
}
