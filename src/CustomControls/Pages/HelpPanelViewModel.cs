/*
 * Builds the command help shown in the help panel from a text resource that ships with the app.
 * CommandHelpList reads Assets/ConsoleText/Commands.txt line by line and groups "Key:value" lines
 * into CommandHelp records. HelpPanelViewModel then copies the entries of
 * ConsolePage.CommandHelpList into a bindable collection. That copy is taken once, in its
 * constructor.
 */
using RedisAssistant.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace RedisAssistant.CustomControls.Pages
{
    public class HelpPanelViewModel : ViewModelBase
    {
        public ObservableCollection<CommandHelp> CommandHelpList { get; } = new ObservableCollection<CommandHelp>();

        /// <summary>
        /// Snapshot copy: entries added to the source list after construction do not appear here.
        /// </summary>
        public HelpPanelViewModel()
        {
            foreach(var commandHelp in ConsolePage.CommandHelpList)
            {
                CommandHelpList.Add(commandHelp);
            }
        }
    }

    public class CommandHelpList : List<CommandHelp>
    {
        private static readonly string Type = "Type";
        private static readonly string Command = "Command";
        private static readonly string Since = "Since";
        private static readonly string Description = "Description";
        private static readonly string TimeComplexity = "TimeComplexity";
        private static readonly string Link = "Link";

        public CommandHelpList()
        {
            // If the resource lookup returns null, commandText stays empty and the list ends up
            // with no entries.
            var resource = Application.GetResourceStream(new Uri("Assets/ConsoleText/Commands.txt", UriKind.Relative));
            List<string> commandText = new List<string>();
            if(resource != null)
            {
                using (StreamReader reader = new StreamReader(resource.Stream))
                {
                    string line;
                    while((line = reader.ReadLine()) != null)
                    {
                        commandText.Add(line);
                    }
                }
            }

            // One record is filled across several lines and reused until it is flushed.
            CommandHelp newCommandHelp = new CommandHelp();
            foreach (var line in commandText)
            {
                // A blank line or a line starting with "#" ends a record, so a record is added
                // only when such a line follows it.
                if (!string.IsNullOrEmpty(line) && !line.StartsWith("#"))
                {
                    // Lines without a colon are skipped; the value is everything after the first
                    // colon, leading spaces included, so "Command: GET" stores " GET".
                    int index = line.IndexOf(':');
                    if (index != -1 && line.Length > index)
                    {                        
                        // Keys are matched by prefix, not by the exact text before the colon; a
                        // key repeated within one record overwrites the earlier value.
                        if (line.StartsWith(Type))
                        {
                            newCommandHelp.Type = line.Substring(index + 1);
                        } else if(line.StartsWith(Command))
                        {
                            newCommandHelp.Command = line.Substring(index + 1);
                        } else if (line.StartsWith(Since))
                        {
                            newCommandHelp.Since = line.Substring(index + 1);
                        } else if (line.StartsWith(Description))
                        {
                            newCommandHelp.Description = line.Substring(index + 1);
                        } else if (line.StartsWith(TimeComplexity))
                        {
                            newCommandHelp.TimeComplexity = line.Substring(index + 1);
                        } else if (line.StartsWith(Link))
                        {
                            newCommandHelp.Link = line.Substring(index + 1);
                        }
                    }
                } 
                else if (newCommandHelp.Command != null)
                {
                    Add(newCommandHelp);
                    newCommandHelp = new CommandHelp();
                }
            }
        }
    }

    public class CommandHelp
    {
        public string Type { get; set; }
        public string Command { get; set; }
        public string Description { get; set; }
        public string Since { get; set; }
        public string TimeComplexity { get; set; }
        public string Link { get; set; }
    }
}
