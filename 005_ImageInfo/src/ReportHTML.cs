using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Media;

namespace ImageInfo
{
    /// <summary>
    /// Writes an HTML report: a page of cards, each holding paragraphs, property tables (label and
    /// value rows) and list tables. Text goes out as given, so callers encode what is not meant as
    /// HTML; link targets are encoded here. A status (ITEM_GOOD, ITEM_WARNING, ITEM_ERROR) is a
    /// CSS class that colours what carries it.
    /// </summary>
    public class ReportHTML : StreamWriter
    {
        public const string ITEM_GOOD = "Good";
        public const string ITEM_WARNING = "Warning";
        public const string ITEM_ERROR = "Error";
        private const string ITEM_INFO = "Info";

        public const string CHECKMARK = "&#x2714;";
        public const string XMARK = "&#x2718;";
        public const string SPACE = "&nbsp;";
        public const string NEW_LINE = "<br/>";

        /// <summary>{0} a status, {1} the text.</summary>
        public const string COMMENT_STATUS_FMT = "<span class=\"{0}\">{1}</span>";
        /// <summary>{0} the label, {1} the value's status (or empty), {2} the value.</summary>
        public const string PROPERTY_ROW_FMT = "<tr><td class=\"Label\">{0}</td><td class=\"{1}\">{2}</td></tr>";
        /// <summary>Two label and value pairs in one row.</summary>
        public const string PROPERTY_DOUBLE_ROW_FMT = "<tr><td class=\"Label\">{0}</td><td>{1}</td><td class=\"Label\">{2}</td><td>{3}</td></tr>";

        private const string STYLE =
            "body{font-family:Segoe UI,Arial,sans-serif;font-size:10pt;margin:1em}" +
            ".card{border:1px solid #ccc;margin:1em 0;padding:0.5em 1em;display:inline-block}.card.full{display:block}" +
            ".card.card3D{box-shadow:2px 2px 6px #999}table{border-collapse:collapse}table.list.full{width:100%}" +
            "th,td{border:1px solid #ddd;padding:2px 6px;text-align:center}td.left,td.Label{text-align:left}" +
            "tr.odd{background:#f4f4f4}tr.separator td{font-weight:bold;text-align:left}" +
            ".Good{color:#2E7D32}.Warning{color:#F9A825}.Error{color:#C62828}.Info{color:#1565C0}.lastModified{color:#777}";

        private int _tableColumns;

        public ReportHTML(FileStream fs) : base(fs, Encoding.UTF8)
        {
        }

        /// <summary>
        /// Starts the page with its title and, under it, the subtitle (the download folder or
        /// report name the caller gives). openResults is kept for the callers: the report always
        /// opens on the results.
        /// </summary>
        public void BeginHTML(string title, bool openResults = false, string subTitle = null)
        {
            WriteLine("<!DOCTYPE html>");
            WriteLine("<html><head><meta charset=\"utf-8\"/><title>{0}</title><style>{1}</style></head><body>", title, STYLE);
            WriteLine("<h1>{0}</h1>", title);
            if (!string.IsNullOrEmpty(subTitle))
            {
                WriteLine("<p class=\"subTitle\">{0}</p>", subTitle);
            }
        }

        public void EndHTML()
        {
            WriteLine("</body></html>");
        }

        /// <summary>
        /// Starts a card with its title and notes. A status in includeInSummaryIconName puts a
        /// coloured mark before the title.
        /// </summary>
        public void StartCard(string title, string notes = "", bool fullWidthCard = false, bool card3D = false, string includeInSummaryIconName = null)
        {
            WriteLine("<div class=\"card{0}{1}\">", fullWidthCard ? " full" : string.Empty, card3D ? " card3D" : string.Empty);
            string mark = string.IsNullOrEmpty(includeInSummaryIconName)
                ? string.Empty
                : string.Format(COMMENT_STATUS_FMT, includeInSummaryIconName, "&#x2B24;") + " ";
            WriteLine("<h2>{0}{1}</h2>", mark, title);
            if (!string.IsNullOrEmpty(notes))
            {
                WriteParagraph(notes);
            }
        }

        public void EndCard()
        {
            WriteLine("</div>");
        }

        public void AddCardSubSectionLabel(string label)
        {
            WriteLine("<h3>{0}</h3>", label);
        }

        public void StartPropertiesTable()
        {
            WriteLine("<table class=\"properties\">");
        }

        /// <summary>
        /// A properties table of the analysis summary, which takes PROPERTY_DOUBLE_ROW_FMT rows too.
        /// </summary>
        public void StartPropertiesTableAnalyze()
        {
            WriteLine("<table class=\"properties analyze\">");
        }

        public void EndPropertiesTable()
        {
            WriteLine("</table>");
        }

        /// <summary>
        /// One label and value row; itemClass is the value's status, or empty.
        /// </summary>
        public void AddPropertiesTableRow(string label, string value, string itemClass)
        {
            WriteLine(PROPERTY_ROW_FMT, label, itemClass, value);
        }

        /// <summary>
        /// Starts a list table with its header row; fullWidth spreads it over the card.
        /// </summary>
        public void StartTable(string[] headers, bool fullWidth = true)
        {
            _tableColumns = headers.Length;
            WriteLine("<table class=\"list{0}\">", fullWidth ? " full" : string.Empty);
            Write("<tr>");
            foreach (string header in headers)
            {
                Write("<th>{0}</th>", header);
            }
            WriteLine("</tr>");
        }

        public void EndTable()
        {
            WriteLine("</table>");
        }

        public void TableRowStart()
        {
            Write("<tr>");
        }

        /// <summary>
        /// Starts the next row of a numbered list: row counts the rows, and every other row is
        /// shaded.
        /// </summary>
        public void TableRowStart(ref int row)
        {
            row++;
            Write("<tr class=\"{0}\">", row % 2 == 1 ? "odd" : "even");
        }

        public void TableRowEnd()
        {
            WriteLine("</tr>");
        }

        /// <summary>
        /// A row over all columns that heads the rows after it.
        /// </summary>
        public void TableRowSeparator(string label)
        {
            WriteLine("<tr class=\"separator\"><td colspan=\"{0}\">{1}</td></tr>", Math.Max(1, _tableColumns), label);
        }

        /// <summary>
        /// Opens a cell and writes its text; more may be written into it before TableCellEnd.
        /// A span of 0 leaves the attribute out.
        /// </summary>
        public void TableCellStart(string text = "", bool makeBold = false, bool alignLeft = false, int colSpan = 0, int rowSpan = 0)
        {
            Write("<td{0}{1}{2}>", alignLeft ? " class=\"left\"" : string.Empty,
                colSpan > 0 ? " colspan=\"" + colSpan + "\"" : string.Empty,
                rowSpan > 0 ? " rowspan=\"" + rowSpan + "\"" : string.Empty);
            Write(makeBold && !string.IsNullOrEmpty(text) ? "<b>" + text + "</b>" : text);
        }

        /// <summary>
        /// Closes the cell; newLine ends the line of the HTML file after it.
        /// </summary>
        public void TableCellEnd(bool newLine = true)
        {
            Write("</td>");
            if (newLine)
            {
                WriteLine();
            }
        }

        public void TableCell(string text, bool makeBold = false, bool alignLeft = false, int colSpan = 0, int rowSpan = 0)
        {
            TableCellStart(text, makeBold, alignLeft, colSpan, rowSpan);
            TableCellEnd();
        }

        /// <summary>
        /// Opens a cell holding a link (title, if given, is its tooltip); HTML closes the cell at
        /// the next cell or row end, or TableCellEnd closes it.
        /// </summary>
        public void TableCellLink(string text, string link, string title = null)
        {
            Write("<td class=\"left\">");
            WriteLink(text, link, true, title);
        }

        public void WriteParagraph(string text)
        {
            WriteLine("<p>{0}</p>", text);
        }

        /// <summary>
        /// A link to a web address or a (relative) file path; just the text when there is no link.
        /// </summary>
        public void WriteLink(string text, string link, bool newWindow = true)
        {
            WriteLink(text, link, newWindow, null);
        }

        public void WriteNewLine()
        {
            Write(NEW_LINE);
        }

        /// <summary>
        /// The path of toPath seen from the folder fromFolder ("sub\file.txt", "..\other"); toPath
        /// itself when the two share no root.
        /// </summary>
        public static string RelativePath(string fromFolder, string toPath)
        {
            string from = Path.GetFullPath(fromFolder);
            if (!from.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                from += Path.DirectorySeparatorChar;
            }
            var fromUri = new Uri(from);
            var toUri = new Uri(Path.GetFullPath(toPath));
            if (fromUri.Scheme != toUri.Scheme || !string.Equals(fromUri.Host, toUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                return toPath;
            }
            string relative = Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The status class for a status brush of the areas (TRBase.OkColor and the others);
        /// empty for any other brush.
        /// </summary>
        public static string ItemColor(Brush brush)
        {
            if (brush == null) return string.Empty;
            if (ReferenceEquals(brush, TRBase.ErrorColor)) return ITEM_ERROR;
            if (ReferenceEquals(brush, TRBase.FairStatusColor)) return ITEM_WARNING;
            if (ReferenceEquals(brush, TRBase.OkColor)) return ITEM_GOOD;
            if (ReferenceEquals(brush, TRBase.InfoColor)) return ITEM_INFO;
            return string.Empty;
        }

        private void WriteLink(string text, string link, bool newWindow, string title)
        {
            if (string.IsNullOrEmpty(link))
            {
                Write(text);
                return;
            }
            Write("<a href=\"{0}\"{1}{2}>{3}</a>", WebUtility.HtmlEncode(link),
                newWindow ? " target=\"_blank\"" : string.Empty,
                string.IsNullOrEmpty(title) ? string.Empty : " title=\"" + WebUtility.HtmlEncode(title) + "\"",
                text);
        }
    }
}
