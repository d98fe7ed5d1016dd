using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;


namespace Ixrodor.Providers
{
    public static class NichannelUtil
    {
        public static string BoardMenuUrl = "https://menu.example/bbsmenu/5ch.net/v1/bbsmenu.utf-8.html";

        public static Encoding BoardMenuEncoding = Encoding.UTF8;

        /// <summary>
        /// The app setting "2chbbsmenu" overrides the recommended URL; returns true only when the
        /// URL in use changes.
        /// </summary>
        public static bool UpdateBoardMenuUrl(string recommendedUrl)
        {
            // A blank or whitespace setting counts as absent; if the recommended URL is also
            // blank, the current URL stays and false is returned.
            string url = ConfigurationManager.AppSettings["2chbbsmenu"];
            if (string.IsNullOrWhiteSpace(url))
            {
                url = recommendedUrl;
                if (string.IsNullOrWhiteSpace(url))
                {
                    return false;
                }
            }

            // Exact ordinal comparison, so a URL differing only in case or a trailing slash counts
            // as a change.
            if (BoardMenuUrl == url)
                return false;

            BoardMenuUrl = url;
            return true;
        }

        /// <summary>
        /// When reTrip does not match, repl and trip are null; when it matches without a trip, trip
        /// is an empty string and repl is empty or holds the bold fragments.
        /// </summary>
        private static void ParseNameField(string field, out string name, out string repl, out string trip)
        {
            // reTrip is anchored and its body excludes ◆, so a ◆ anywhere except in the closing
            // trip block makes the match fail.
            Match m = reTrip.Match(field);
            if (!m.Success)
            {
                name = HttpUtility.HtmlDecode(field).TrimEnd();
                repl = null;
                trip = null;
                return;
            }

            // A name with a trip looks like "name </b>◆trip <b>"; without a match, the whole field
            // is decoded as the name.
            trip = HtmlDecodeForCapturedText(m.Groups["trip"]);
            string body = m.Groups["body"].Value ?? string.Empty;

            if (!string.IsNullOrEmpty(trip))
            {
                // For "name </b>◆trip <b>", body captures "name " and only that one trailing space
                // is removed.
                if (body.EndsWith(" "))
                    body = body.Substring(0, body.Length - 1);
            }

            name = string.Empty;
            repl = string.Empty;
            int pos = 0;
            // Splits "a </b>X<b> b" fragments into plain name parts and the bold inserted parts
            // (repl), each joined with spaces.
            while (true)
            {
                // Trace for "a </b>X<b> b": end 1 and stt 7 give name "a" and repl "X", pos moves
                // to 11, the next search fails, and the tail makes name "a b".
                int end = body.IndexOf(" </b>", pos);
                if (end < 0) break;
                int stt = body.IndexOf("<b>", end);
                if (stt < 0) break;

                if (name.Length > 0) name += " ";
                if (repl.Length > 0) repl += " ";

                name += body.Substring(pos, end - pos).TrimEnd();
                // 5 is the length of " </b>".
                end += 5;
                repl += body.Substring(end, stt - end).TrimEnd();

                // 3 is the length of "<b>"; one following space is also skipped.
                pos = stt + 3;
                // Guards a body that ends right after "<b>", where there is no character left to
                // test.
                if (pos < body.Length)
                {
                    if (body[pos] == ' ') pos++;
                }
            }

            if (name.Length > 0) name += " ";
            name += body.Substring(pos);
            // Decoding runs after the fragments are joined, so escaped markup inside a fragment
            // cannot be mistaken for a " </b>" or "<b>" boundary.
            name = HttpUtility.HtmlDecode(name);
            repl = HttpUtility.HtmlDecode(repl);
        }

        private static void ParseAttributeField(string field, out DateTime? time, out string hash, out string beid)
        {
            // reAttr is not anchored, so the first date and time anywhere in the field is used; ID
            // and BE are captured only directly after the time, ID first.
            Match m = reAttr.Match(field);
            if (!m.Success)
            {
                time = null;
                hash = null;
                beid = null;
                return;
            }

            // 日付 HH:mm:ss.ff
            string sDate = m.Groups["date"].Value;
            string sTime = m.Groups["time"].Value;
            string timeStampStr = sDate + " " + sTime;
            // A two-digit year such as "24/01/05" is widened to "2024/01/05".
            if (timeStampStr[2] == '/')
                timeStampStr = "20" + timeStampStr;

            // A time the formats reject leaves time null while hash and beid are still filled.
            time = ParseTimestamp(timeStampStr);
            hash = HtmlDecodeForCapturedText(m.Groups["hash"]);
            beid = HtmlDecodeForCapturedText(m.Groups["beid"]);
        }

        /// <summary>
        /// Returns null instead of throwing on any format mismatch; a successful result always has
        /// DateTimeKind.Utc.
        /// </summary>
        public static DateTime? ParseTimestamp(string field)
        {
            // Removes single-character parentheses such as a weekday "(金)"; longer ones stay and
            // make the parse fail.
            field = reParen.Replace(field, "");
            try
            {
                // FFF takes up to three fraction digits and fff exactly three, so ".ff" parses and
                // four or more digits give null.
                DateTime t = InvariantDateTime.ParseExact(field, AcceptableDateTimeFormats, DateTimeStyles.None);
                // Board times are treated as UTC+9, so 12:00 becomes 03:00 UTC.
                t = DateTime.SpecifyKind(t.AddHours(-9), DateTimeKind.Utc);
                return t;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// n0 is the start number and hy the hyphen with an optional n1, so "3-" succeeds on hy
        /// while n1 fails.
        /// </summary>
        private static readonly Regex rePointer = new Regex(@"(?<n0>[0-9]+)(?<hy>-(?<n1>[0-9]+)?)?", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
        /// <summary>
        /// Matches "&gt;&gt;1", "&gt;&gt;3-5" and "&gt;&gt;1,4-" in raw, escaped and full-width
        /// forms.
        /// </summary>
        private static readonly Regex reAnchor = new Regex(@"((&gt;&gt;|>>|＞＞)(?<exp>" + rePointer + "(,"+rePointer+")*))+", RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        /// <summary>
        /// Split with StringSplitOptions.None keeps empty fields, so blank name or mail fields keep
        /// their positions.
        /// </summary>
        private static readonly string[] FIELD_SEPARATOR = new string[] { "<>" };
        private static readonly string[] LINE_SEPARATOR_OLD = new string[] { "<br>" };
        private static readonly string[] LINE_SEPARATOR_NEW = new string[] { " <br> " };
        /// <summary>
        /// Only links whose text has no nested tag are reduced; others remain as markup and are
        /// then entity-decoded.
        /// </summary>
        private static readonly Regex reHref = new Regex("<a href=[^>]+>(?<text>[^<]+)</a>", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
        private static readonly Regex reTrip = new Regex(@"^((?<body>[^◆]*)(</b>\s*(?<trip>◆[^ <]+)\s*<b>)?)$", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
        private static readonly Regex reAttr = new Regex(@"(?<date>(\d{2})?\d{2}/\d{2}/\d{2})(\([^\)]*\))?\s*(?<time>\d{1,2}:\d{2}(:\d{2}(\.\d+)?)?)"
            + @"( ID:(?<hash>[^ <]+))?( BE:(?<beid>[^ <]+))?", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
        /// <summary>
        /// Exactly one character between the parentheses, so "(金)" matches but "(Fri)" does not.
        /// </summary>
        private static readonly Regex reParen = new Regex(@"\(.\)", RegexOptions.CultureInvariant);

        private static readonly string[] AcceptableDateTimeFormats = new string[]
                {
                    "yyyy/MM/dd H:mm:ss.FFF",
                    "yyyy/MM/dd H:mm:ss.fff"
                };

        /// <summary>
        /// The number comes from the caller, not from the line; sourceType is OR'd onto the type
        /// found from the attribute.
        /// </summary>
        public static Comment ParseCommentLine(DateTime responseUtcTime, int number, string entry, CommentType sourceType, bool incremental, bool shitaraba)
        {
            // Fields are name, mail, attribute, body and an optional title; fewer than four fields
            // means the line is skipped.
            var fields = entry.Split(FIELD_SEPARATOR, StringSplitOptions.None);
            // Fields beyond the fifth are ignored.
            if (fields.Length < 4)
                return null;

            string[] body = ParseCommnentBody(fields[3]);

            CommentType type = CheckCommentType(number, fields[0], fields[1], fields[2], shitaraba);
            type |= sourceType;
            if (!incremental)
                type |= CommentType.FirstRetrieve;

            DateTime? time;
            string hash;
            string beid;
            ParseAttributeField(fields[2], out time, out hash, out beid);
            // Lines without a parsable time use the server response time.
            if (time == null)
                time = responseUtcTime;

            string title = null;
            if (fields.Length >= 5)
                title = fields[4];

            // Data stays HTML-escaped here and is decoded by ExtractCommentContents; the title
            // slot is null when the line has no fifth field.
            string[] data = new string[] { fields[0], fields[1], fields[2], title };
            return new Comment(number, time.Value, body, data, type, responseUtcTime);
        }

        public static string[] ParseCommnentBody(string body)
        {
            // A body with no separator at all has both counts zero, so it takes the spaced split
            // and yields one element.
            int spacedCount = CountSubstring(body, LINE_SEPARATOR_NEW[0]);
            string[] split;
            // When every "<br>" appears as " <br> ", the spaced separator is used so line text
            // keeps no padding; otherwise the bare one is used.
            if (CountSubstring(body, LINE_SEPARATOR_OLD[0]) == spacedCount)
            {
                // 並列時は新セパレータを優先する
                split = body.Split(LINE_SEPARATOR_NEW, StringSplitOptions.None);
            }
            else
            {
                // Mixed bodies keep inner padding: "x <br> y<br>z" counts 2 bare against 1 spaced
                // and splits into "x ", " y", "z".
                split = body.Split(LINE_SEPARATOR_OLD, StringSplitOptions.None);
            }
            // Trims the single space the format puts around the whole body.
            string first = split[0];
            if (first.StartsWith(" "))
                split[0] = first.Substring(1);
            string last = split[split.Length - 1];
            if (last.EndsWith(" "))
                split[split.Length - 1] = last.Substring(0, last.Length - 1);

            for (int i = 0; i < split.Length; i++)
            {
                string v = split[i];
                // Links are reduced to their visible text before decoding entities.
                v = reHref.Replace(v, "$1");
                v = HttpUtility.HtmlDecode(v);
                split[i] = v;
            }
            return split;
        }

        /// <summary>
        /// Counts non-overlapping hits by jumping past each one; every " &lt;br&gt; " also counts
        /// once as "&lt;br&gt;".
        /// </summary>
        private static int CountSubstring(string s, string pattern)
        {
            int count = 0;
            int index = 0;
            while ((index = s.IndexOf(pattern, index)) >= 0)
            {
                count++;
                index += pattern.Length;
            }
            return count;
        }

        public static CommentContents ExtractCommentContents(Comment comment, bool convertTitle = false)
        {
            // Fewer than three stored fields gives null, which callers must handle.
            if (comment.Data == null || comment.Data.Length < 3)
                return null;

            string name, repl, trip;
            ParseNameField(comment.Data[0], out name, out repl, out trip);

            string hash, beid;
            DateTime? time;
            ParseAttributeField(comment.Data[2], out time, out hash, out beid);

            string title = (comment.Data.Length < 4) ? null : HttpUtility.HtmlDecode(comment.Data[3]);
            if (convertTitle)
                title = GetUserFriendlyTitle(title);

            // Name, repl and trip are already decoded by ParseNameField, and the mail field is
            // decoded here.
            return new CommentContents(comment, name, repl, trip, HttpUtility.HtmlDecode(comment.Data[1]), hash, beid, time, title);
        }

        /// <summary>
        /// An unmatched group yields an empty string, not null, so a missing ID or BE reads as "".
        /// </summary>
        private static string HtmlDecodeForCapturedText(Group g)
        {
            if (!g.Success)
                return string.Empty;
            return HttpUtility.HtmlDecode(g.Value);
        }

        public static CommentType CheckCommentType(int number, string name, string mail, string attr, bool shitaraba)
        {
            // Only exact attribute text is recognised; the name and mail fields do not change the
            // result here.
            switch (attr)
            {
                // Marker lines the board writes when a thread is full or a post is removed;
                // FirstRetrieve is included on these paths.
                case "Over 1000 Thread":
                case "Over 5000 Thread":
                    return CommentType.EndOfArticle | CommentType.FirstRetrieve;

                case "あぼーん":
                case "＜削除＞":
                    // When shitaraba is set, number 1000 is treated as the closing post.
                    if (shitaraba && number == 1000)
                        return CommentType.EndOfArticle | CommentType.FirstRetrieve;
                    return CommentType.Deleted | CommentType.FirstRetrieve;

                default:
                    // An ordinary post at 1000 ends the thread but, unlike the marker cases,
                    // without FirstRetrieve.
                    if (shitaraba && number == 1000)
                        return CommentType.EndOfArticle;
                    break;
            }

            return CommentType.Written;
        }

        /// <summary>
        /// Returns the raw matches, whose exp groups still hold the whole pointer list.
        /// </summary>
        public static MatchCollection MatchAnchors(string text)
        {
            return reAnchor.Matches(text);
        }
        public static MatchCollection MatchPointings(string text)
        {
            return rePointer.Matches(text);
        }
        /// <summary>
        /// Lazy iterator: "&gt;&gt;1,4-" yields CommentRange(1) then CommentRange(4, -1).
        /// </summary>
        public static IEnumerable<CommentRange> MatchAnchorRange(string text)
        {
            // Each pointer of an anchor such as ">>1,4-" or ">>1>>3" gives its own range.
            foreach (Match a in reAnchor.Matches(text))
            foreach (Match m in rePointer.Matches(a.Value))
            {
                Group grp0 = m.Groups["n0"];
                Group grp1 = m.Groups["n1"];
                Group grph = m.Groups["hy"];

                int first;
                // TryParse skips numbers too large for int instead of throwing.
                if (int.TryParse(grp0.Value, out first))
                {
                    if (!grph.Success)
                    {
                        yield return new CommentRange(first);
                    }
                    else if (!grp1.Success)
                        yield return new CommentRange(first, -1);
                    else
                    {
                        int last;
                        if (int.TryParse(grp1.Value, out last))
                        {
                            // Descending ranges such as ">>5-3" are dropped; "5-" gives an open
                            // range, -1.
                            if (last >= first)
                                yield return new CommentRange(first, last);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Trace: "T [転載禁止]" loses "転載禁止]" then "[" in the first pass, leaving "T"; the second pass
        /// removes nothing and ends the loop.
        /// </summary>
        public static string GetUserFriendlyTitle(string title)
        {
            StringBuilder buf = new StringBuilder(title);

            RemoveTailSpaces(buf);

            bool removed;
            // Repeats until nothing is removed, so stacked suffixes such as "[無断転載禁止]©2ch.net" are
            // all stripped.
            do
            {
                removed = false;
                removed |= RemoveTail(buf, "転載禁止]");
                removed |= RemoveTail(buf, "無断");
                removed |= RemoveTail(buf, "[");
                removed |= RemoveTail(buf, "©2ch.net");
                removed |= RemoveTail(buf, "(C)2ch.net");
                removed |= RemoveTail(buf, "(c)2ch.net");
                removed |= RemoveTail(buf, "&#169;2ch.net");
                removed |= RemoveTail(buf, "©bbspink.com");
                removed |= RemoveTail(buf, "(C)bbspink.com");
                removed |= RemoveTail(buf, "(c)bbspink.com");
                removed |= RemoveTail(buf, "&#169;bbspink.com");
            } while (removed);

            return buf.ToString();
        }

        /// <summary>
        /// Ordinal character comparison against the end of the buffer; a successful match also
        /// strips the whitespace before it.
        /// </summary>
        private static bool RemoveTail(StringBuilder buf, string text)
        {
            if (buf.Length < text.Length)
                return false;

            for (int src = 0, dest = buf.Length - text.Length; src < text.Length; src++, dest++)
            {
                if (buf[dest] != text[src])
                    return false;
            }

            buf.Length -= text.Length;
            RemoveTailSpaces(buf);

            return true;
        }

        /// <summary>
        /// An all-whitespace buffer ends with p at -1, which sets the length to 0.
        /// </summary>
        private static void RemoveTailSpaces(StringBuilder buf)
        {
            int p;
            for (p = buf.Length - 1; p >= 0; p--)
            {
                if (!Char.IsWhiteSpace(buf[p]))
                    break;
            }
            buf.Length = p + 1;
        }

        /// <summary>
        /// With Conditional("DEBUG"), calls and their argument evaluation are left out of builds
        /// without DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Log(Uri url, string format, params object[] args)
        {
            // The interned string provides one lock object per host file name, shared across
            // threads.
            string key = string.Intern("ixrodor-" + url.Host.ToLower() + ".log");
            // Local time, unlike the UTC times used for comments.
            string nowstr = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff");
            string line = string.Format(format, args);
            line = nowstr + ", " + url.AbsolutePath + "|" + line;
            var buf = new string[] { line };
            try
            {
                // Up to 5 attempts, 100 ms apart, when the file is in use.
                for (int retry = 0; retry < 5; retry++)
                {
                    lock (key)
                    {
                        try
                        {
                            // The interned name is a relative path, so the file lands in the
                            // current working directory.
                            File.AppendAllLines(key, buf, Encoding.UTF8);
                            break;
                        }
                        catch (IOException)
                        {
                        }
                    }
                    // The sleep sits outside the lock, so other threads can write during the wait.
                    Thread.Sleep(100);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This overload has an empty body, so string-URL calls log nothing even in DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Log(string url, string format, params object[] args)
        {
        }
    }
}
