namespace RedisAssistant.ViewModels
{
    /// <summary>
    /// A tab of the main window: the home tab or a server tab.
    /// </summary>
    public class TabViewModel : ViewModelBase
    {
        private string _header = string.Empty;

        public string Header
        {
            get => _header;
            set => SetField(ref _header, value);
        }

        /// <summary>
        /// Releases what the tab holds; a tab without a connection holds nothing.
        /// </summary>
        public virtual void Close()
        {
        }
    }

    /// <summary>
    /// One database of a server, as offered in the database choices.
    /// </summary>
    public class DatabaseModel
    {
        public int Number { get; set; }
        public string Name => $"db{Number}";

        public override string ToString()
        {
            return Name;
        }
    }
}
