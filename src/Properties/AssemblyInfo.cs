using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config")]
