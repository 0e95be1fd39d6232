// Small working replacement for AvalonEdit's highlighting loader and manager (the package is not
// served here): it reads an .xshd file's name and keywords and keeps the registered definitions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
        IReadOnlyCollection<string> Keywords { get; }
    }

    public interface IHighlightingDefinitionReferenceResolver
    {
        IHighlightingDefinition GetDefinition(string name);
    }

    public class HighlightingDefinition : IHighlightingDefinition
    {
        public string Name { get; init; }
        public IReadOnlyCollection<string> Keywords { get; init; }
    }

    public class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        private readonly Dictionary<string, IHighlightingDefinition> _byName = new();
        private readonly Dictionary<string, IHighlightingDefinition> _byExtension = new(StringComparer.OrdinalIgnoreCase);

        public static HighlightingManager Instance { get; } = new HighlightingManager();

        public void RegisterHighlighting(string name, string[] extensions, IHighlightingDefinition highlighting)
        {
            lock (_byName)
            {
                _byName[name] = highlighting;
                foreach (var extension in extensions ?? Array.Empty<string>())
                {
                    _byExtension[extension] = highlighting;
                }
            }
        }

        public IHighlightingDefinition GetDefinition(string name)
        {
            lock (_byName)
            {
                return _byName.TryGetValue(name, out var definition) ? definition : null;
            }
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        /// <summary>
        /// Reads a SyntaxDefinition document: its name attribute and every Word of its Keywords.
        /// </summary>
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
        {
            // Only the name and the trimmed Word texts are kept; AvalonEdit's own loader also
            // builds the colors and rule sets that the editor paints with.
            var root = XDocument.Load(reader).Root;
            if (root == null || root.Name.LocalName != "SyntaxDefinition")
            {
                throw new XmlException("Not a SyntaxDefinition document");
            }
            return new HighlightingDefinition
            {
                Name = (string)root.Attribute("name"),
                Keywords = root.Descendants().Where(e => e.Name.LocalName == "Word").Select(e => e.Value.Trim()).ToList()
            };
        }
    }
}
