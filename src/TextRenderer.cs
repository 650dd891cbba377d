/*
 * Fills the Renderer callbacks so that markdown comes out as console text. Emphasis and code marks
 * are dropped, and each block ends in a newline. List items get "* " or "N. ", every quoted line
 * gets "> ", and links keep their target in parentheses.
 */
using MarkedNet;

namespace MarkdownUtilities
{
    // Renders markdown as the plain text that a console shows.
    public class TextRenderer : Renderer
    {
        public TextRenderer(Options options) : base(options)
        {
        }

        public override string Heading(string text) => text + "\n";
        public override string Paragraph(string text) => text + "\n";
        public override string List(string body) => body;
        /// <summary>
        /// The item text already ends with its inner paragraph's newline. Trimming it turns "one\n"
        /// into "* one\n" rather than leaving a blank line.
        /// </summary>
        public override string ListItem(string text, int? number) => (number == null ? "* " : $"{number}. ") + text.TrimEnd('\n') + "\n";
        public override string Code(string code) => code + "\n";
        /// <summary>
        /// "a\nb\n" becomes "&gt; a\n&gt; b\n". Trimming first avoids a last, empty "&gt; " line.
        /// </summary>
        public override string Blockquote(string quote) => string.Concat(quote.TrimEnd('\n').Split('\n').Select(line => "> " + line + "\n"));
        public override string Rule() => "----\n";
        public override string Html(string html) => html;
        public override string Strong(string text) => text;
        public override string Em(string text) => text;
        public override string Codespan(string code) => code;
        public override string Link(string href, string text) => text == href ? href : $"{text} ({href})";
        public override string Image(string href, string text) => $"{text} ({href})";
        public override string LineBreak() => "\n";
        public override string Text(string text) => text;
    }
}
