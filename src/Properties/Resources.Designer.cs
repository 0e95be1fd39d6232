using System.Globalization;
using System.Resources;

namespace RedisAssistant.Properties
{
    /// <summary>
    /// The localized strings of Properties/Resources.resx, in the current UI culture.
    /// </summary>
    public static class Resources
    {
        private static readonly ResourceManager ResourceManager =
            new ResourceManager("RedisAssistant.Properties.Resources", typeof(Resources).Assembly);

        private static string Get(string name) => ResourceManager.GetString(name, CultureInfo.CurrentUICulture);

        public static string TerminatingSearch => Get(nameof(TerminatingSearch));
        public static string SearchTaskRunning => Get(nameof(SearchTaskRunning));
        public static string SearchCompleted => Get(nameof(SearchCompleted));
        public static string DeleteTaskRunning => Get(nameof(DeleteTaskRunning));
        public static string keysDeleted => Get(nameof(keysDeleted));
    }
}
