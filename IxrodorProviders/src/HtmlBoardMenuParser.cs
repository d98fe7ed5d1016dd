/*
 * Extracts a board list from menu HTML using two configurable regular expressions. The HTML is
 * first cut to the part from TableStartingText up to TableClosingText, then each board link match
 * is assigned to the nearest group heading that comes before it. Links with no preceding heading,
 * or whose URL no Service recognizes, are dropped, and duplicates are removed by BoardInfo
 * equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Ixrodor.Providers
{
    public class HtmlBoardMenuParser
    {
        public string TableStartingText { get; set; }
        public string TableClosingText { get; set; }
        public Regex GroupHtmlExpression { get; set; }
        public Regex BoardHtmlExpression { get; set; }

        public BoardInfo[] Parse(string html)
        {
            // The start marker itself is kept and the closing marker cut off; a marker that is
            // absent leaves the text unchanged.
            if (TableStartingText != null)
            {
                int index = html.IndexOf(TableStartingText);
                if (index >= 0)
                    html = html.Substring(index);
            }
            if (TableClosingText != null)
            {
                // Searched after the start cut, so the first closing marker after the start is
                // used.
                int index = html.IndexOf(TableClosingText);
                if (index >= 0)
                    html = html.Substring(0, index);
            }

            List<BoardInfo> list = new List<BoardInfo>();
            // Both expressions must be set; headings need a "grpname" group and links need "href"
            // and "name" groups, and a missing group yields an empty value.
            MatchCollection headings = GroupHtmlExpression.Matches(html);
            MatchCollection links = BoardHtmlExpression.Matches(html);
            for (int i = 0; i < links.Count; i++)
            {
                // Quotes around the href are trimmed; the name is trimmed and HTML-decoded.
                string grp = null, url = links[i].Groups["href"].Value.Trim(new char[] { '\"', '\'' }), name = HttpUtility.HtmlDecode(links[i].Groups["name"].Value.Trim());
                // Scanning headings backwards picks the nearest one before the link; with headings
                // at 10 and 50 and a link at 40, the heading at 10 is used.
                for (int g = headings.Count - 1; g >= 0; g--)
                {
                    Match heading = headings[g];
                    if (heading.Index < links[i].Index)
                    {
                        grp = HttpUtility.HtmlDecode(heading.Groups["grpname"].Value.Trim());
                        break;
                    }
                }
                if (grp != null)
                {
                    BoardDesc? bdesc;
                    ArticleDesc? adesc;
                    // A null result means no Service handles the URL.
                    Service serv = Service.ParseUrl(url, out bdesc, out adesc);
                    if (serv != null)
                        list.Add(new BoardInfo(serv, bdesc.Value, name, grp));
                }
            }
            // Distinct uses BoardInfo's equality and keeps first occurrences in order.
            return list.Distinct().ToArray();
        }
    }
}
