// Stand-in for the MarkedNet library, which no registry here serves: Markdig parses, and Marked
// walks its tree into the calls of the Renderer.
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace MarkedNet
{
    public class Options
    {
        /// <summary>
        /// Neither flag is read anywhere in this stub, so both leave the output unchanged. In
        /// MarkedNet, Sanitize escapes raw HTML and Mangle encodes email autolinks.
        /// </summary>
        public bool Mangle { get; set; }
        public bool Sanitize { get; set; }
        public Renderer Renderer { get; set; }
    }

    public abstract class Renderer
    {
        protected Renderer(Options options)
        {
        }

        public abstract string Heading(string text);
        public abstract string Paragraph(string text);
        public abstract string List(string body);
        public abstract string ListItem(string text, int? number);
        public abstract string Code(string code);
        public abstract string Blockquote(string quote);
        public abstract string Rule();
        public abstract string Html(string html);
        public abstract string Strong(string text);
        public abstract string Em(string text);
        public abstract string Codespan(string code);
        public abstract string Link(string href, string text);
        public abstract string Image(string href, string text);
        public abstract string LineBreak();
        public abstract string Text(string text);
    }

    public class Marked
    {
        public Options Options { get; } = new Options();

        Renderer R => Options.Renderer;

        public string Parse(string markdown) => Blocks(Markdown.Parse(markdown ?? ""));

        string Blocks(ContainerBlock blocks) => string.Concat(blocks.Select(Block));

        string Block(Block block) => block switch
        {
            HeadingBlock heading => R.Heading(Inlines(heading.Inline)),
            ParagraphBlock paragraph => R.Paragraph(Inlines(paragraph.Inline)),
            ListBlock list => R.List(string.Concat(list.Select((item, i) => R.ListItem(Blocks((ContainerBlock)item), list.IsOrdered ? int.Parse(list.OrderedStart) + i : null)))),
            QuoteBlock quote => R.Blockquote(Blocks(quote)),
            ThematicBreakBlock => R.Rule(),
            HtmlBlock html => R.Html(html.Lines + "\n"),
            CodeBlock code => R.Code(code.Lines.ToString()),
            ContainerBlock container => Blocks(container),
            _ => ""
        };

        string Inlines(ContainerInline inlines) => string.Concat(inlines.Select(Inline));

        string Inline(Inline inline) => inline switch
        {
            LiteralInline literal => R.Text(literal.Content.ToString()),
            EmphasisInline emphasis => emphasis.DelimiterCount == 2 ? R.Strong(Inlines(emphasis)) : R.Em(Inlines(emphasis)),
            CodeInline code => R.Codespan(code.Content),
            LinkInline link => link.IsImage ? R.Image(link.Url, Inlines(link)) : R.Link(link.Url, Inlines(link)),
            AutolinkInline link => R.Link(link.Url, R.Text(link.Url)),
            LineBreakInline lineBreak => lineBreak.IsHard ? R.LineBreak() : R.Text("\n"),
            HtmlInline html => R.Html(html.Tag),
            HtmlEntityInline entity => R.Text(entity.Transcoded.ToString()),
            ContainerInline container => Inlines(container),
            _ => ""
        };
    }
}
