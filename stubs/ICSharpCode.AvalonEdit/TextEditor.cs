// Small working replacement for the AvalonEdit editor (the package is not served here): a plain
// TextBox with the members the project calls, its Document editing the box's own text.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Document;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : TextBox
    {
        public TextEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.NoWrap;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            Document = new TextDocument(this);
        }

        public TextDocument Document { get; }

        /// <summary>
        /// Brings the given 1-based line into view; the column is kept for the caller's form.
        /// </summary>
        public void ScrollTo(int line, int column)
        {
            if (line >= 1 && line <= LineCount)
            {
                ScrollToLine(line - 1);
            }
        }
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    public class TextDocument
    {
        private readonly TextBox _owner;

        public TextDocument(TextBox owner)
        {
            _owner = owner;
        }

        public int TextLength => _owner.Text.Length;

        public void Insert(int offset, string text)
        {
            _owner.Text = _owner.Text.Insert(offset, text);
        }

        /// <summary>
        /// The 1-based line and column of an offset in the text.
        /// </summary>
        public TextLocation GetLocation(int offset)
        {
            var text = _owner.Text;
            var line = 1;
            var lineStart = 0;
            for (var i = 0; i < offset && i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    line++;
                    lineStart = i + 1;
                }
            }
            return new TextLocation(line, offset - lineStart + 1);
        }
    }

    public readonly struct TextLocation
    {
        public TextLocation(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public int Line { get; }
        public int Column { get; }
    }
}
