using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.Versioning;

namespace DradaZa.Sft
{
    /// <summary>
    /// Prints one sheet of paper for each entry of Pages, its lines one under the other from the
    /// top margin, each in its own font and aligned within the margins.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class SolrivioPrinterDocument : PrintDocument
    {
        public class PageLine
        {
            public PageLine(string text, Font font) : this(text, font, StringAlignment.Near)
            {
            }

            public PageLine(string text, Font font, StringAlignment alignment)
            {
                Text = text;
                Font = font;
                Alignment = alignment;
            }

            public string Text { get; }
            public Font Font { get; }
            public StringAlignment Alignment { get; }
        }

        public static readonly Font HeaderOneFont = new Font("Arial", 20, FontStyle.Bold);
        public static readonly Font HeaderTwoFont = new Font("Arial", 14);
        public static readonly Font BodyFont = new Font("Arial", 12);

        public List<List<PageLine>> Pages { get; } = new List<List<PageLine>>();

        private int pageIndex;

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            pageIndex = 0;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            Graphics graphics = e.Graphics!;
            Rectangle bounds = e.MarginBounds;
            float y = bounds.Top;
            foreach (PageLine line in Pages[pageIndex])
            {
                float height = line.Font.GetHeight(graphics);
                using StringFormat format = new StringFormat { Alignment = line.Alignment };
                graphics.DrawString(line.Text, line.Font, Brushes.Black, new RectangleF(bounds.Left, y, bounds.Width, height), format);
                y += height;
            }
            pageIndex++;
            e.HasMorePages = pageIndex < Pages.Count;
        }
    }
}
