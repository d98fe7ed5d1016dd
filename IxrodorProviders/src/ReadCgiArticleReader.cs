/*
 * Reads a thread from its HTML read.cgi page. ReadCgiArticleReader asks the subclass's
 * RetrieveData for the page and decodes it with the subclass's Encoding. Each ReadCgiStrategy in
 * turn tries to pull posts out of the markup until one finds any. ReadCgiStrategy3 and
 * ReadCgiStrategy2 parse two different layouts with AngleSharp, yielding the number, date text,
 * author, mail, cleaned body and page title for each post. Each post is then rebuilt as a
 * "<>"-separated dat line for NichannelUtil.ParseCommentLine, and readCount tracks the highest
 * number seen.
 */
using Ixrodor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Ixrodor.Net;

namespace Ixrodor.Providers
{
  internal class ReadCgiStrategy3 : ReadCgiStrategy
  {
    /// <summary>
    /// Takes the first title element's text; ExtractTitle trims it and returns null when the page
    /// has none.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex reTitle =
      new System.Text.RegularExpressions.Regex (@"<title>(?<title>[^<]+)</title>",
          System.Text.RegularExpressions.RegexOptions.IgnoreCase
        | System.Text.RegularExpressions.RegexOptions.ExplicitCapture
        | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Matches any opening or closing tag except those whose name starts with "br". "&lt;a
    /// href=x&gt;text&lt;/a&gt;&lt;br&gt;" becomes "text&lt;br&gt;", so line breaks survive while
    /// links are removed.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex reTag =
      new System.Text.RegularExpressions.Regex ("</?(?!br)[^>]+>",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
       | System.Text.RegularExpressions.RegexOptions.ExplicitCapture
       | System.Text.RegularExpressions.RegexOptions.Compiled
       | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Strips a leading "mailto:" in any letter case, so "mailto:sage" gives "sage".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex reMailTo =
      new System.Text.RegularExpressions.Regex ("^mailto:",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
       | System.Text.RegularExpressions.RegexOptions.ExplicitCapture
       | System.Text.RegularExpressions.RegexOptions.Compiled
       | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public override IEnumerable<ReadCgiPost> ExtractPosts(string html)
    {
      var title = ExtractTitle (html);

      var parser = new AngleSharp.Html.Parser.HtmlParser ();
      var doc = parser.ParseDocument (html);

      // <div class="post" id="p1063" data-userid="I0useUPO" data-id="1063">
      foreach (var div in doc.QuerySelectorAll ("div.post"))
      {
        // <div class="post-header" id="p1063h">
        var header = div.QuerySelector ("div.post-header");
        // <div class="post-content" id="p1063c">
        var content = div.QuerySelector ("div.post-content");
        // Posts missing the header or the content block are skipped. Posts without a date span or
        // a data-id attribute are skipped below.
        if (header == null || content == null)
          continue;

        var post_username = FindChild (header, "span", "postusername");
        var post_username_a = FindChild (post_username, "a", null);
        var date = FindChild (header, "span", "date");
        var uid = FindChild (header, "span", "uid");
        if (date == null)
          continue;

        var number = div.Attributes ["data-id"]?.TextContent;
        var authorid = div.Attributes ["data-userid"]?.TextContent;

        if (number == null)
          continue;

        // NOTE: post_username_a is null for regular post.
        // <span class="postusername">名も無きネットの名無し</span>
        // <span class="postusername"><a href="mailto:sage">名も無きネットの名無し</a></span>
        var author = post_username?.TextContent ?? "";
        // With no mailto link the mail is empty, and the author falls back to "" when the username
        // span is missing.
        var mail = reMailTo.Replace (post_username_a?.GetAttribute ("href") ?? "", "");
        // Author and mail joined as "name<>mail".
        var authorc = author + "<>" + mail;
        var datetime = date.TextContent;
        var maintext = reTag.Replace (content.InnerHtml, ""); // remove links placed for readability

        // A non-numeric data-id throws here, which stops the enumeration and the reader's whole
        // parse.
        int numberc = int.Parse (number);
        // Every post carries the page title; the reader keeps it only for post 1.
        yield return new ReadCgiPost () {
          number = numberc,
          datetime = datetime,
          author = authorc,
          from = author,
          mail = mail,
          body = maintext,
          title = title
        };
      }
    }

    private static string ExtractTitle (string html)
    {
      var ma = reTitle.Match (html);
      if (!ma.Success)
        return null;
      return ma.Groups["title"].Value.Trim ();
    }
  }

  internal class ReadCgiStrategy2 : ReadCgiStrategy
  {
    private static readonly System.Text.RegularExpressions.Regex reTitle =
      new System.Text.RegularExpressions.Regex (@"<title>(?<title>[^<]+)</title>",
          System.Text.RegularExpressions.RegexOptions.IgnoreCase
        | System.Text.RegularExpressions.RegexOptions.ExplicitCapture
        | System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex reTag =
      new System.Text.RegularExpressions.Regex ("</?(?!br)[^>]+>",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
       | System.Text.RegularExpressions.RegexOptions.ExplicitCapture
       | System.Text.RegularExpressions.RegexOptions.Compiled
       | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex reMailTo =
      new System.Text.RegularExpressions.Regex ("^mailto:",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
       | System.Text.RegularExpressions.RegexOptions.ExplicitCapture
       | System.Text.RegularExpressions.RegexOptions.Compiled
       | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public override IEnumerable<ReadCgiPost> ExtractPosts(string html)
    {
      var title = ExtractTitle (html);

      var parser = new AngleSharp.Html.Parser.HtmlParser ();
      var doc = parser.ParseDocument (html);

      // <article class="post" id="p4" data-userid="I0useUPO" data-id="4">
      foreach (var post in doc.QuerySelectorAll ("article.post"))
      {
        // <details class="post-content" id="">
        var details = FindChild (post, "details", null);
        // <summary class="post-header" id="">
        var summary = FindChild (details, "summary", null);
        // This layout nests a summary inside details inside each article.post; posts without both
        // are skipped.
        if (details == null || summary == null)
          continue;

        var postid = FindChild (summary, "span", "postid");
        var post_username = FindChild (summary, "span", "postusername");
        var post_username_a = FindChild (post_username, "a", null);
        // Unlike the summary fields, the date is looked up under details, and the body comes from
        // the post's section element.
        var date = FindChild (details, "span", "date");
        var uid = FindChild (details, "span", "uid");
        // <section class="message">
        var message = FindChild (post, "section", null);
        // Posts without a date span or a message section are skipped, as are posts without
        // data-id.
        if (date == null || message == null)
          continue;

        var number = post.Attributes ["data-id"]?.TextContent;
        var authorid = post.Attributes ["data-userid"]?.TextContent;
        if (number == null)
          continue;

        // NOTE: post_username_a is null for regular post.
        // <span class="postusername">名も無きネットの名無し</span>
        // <span class="postusername"><a href="mailto:sage">名も無きネットの名無し</a></span>
        var author = post_username?.TextContent ?? "";
        // Mail and body get the same cleanup as in ReadCgiStrategy3: "mailto:" is removed and
        // every tag except br is stripped.
        var mail = reMailTo.Replace (post_username_a?.GetAttribute ("href") ?? "", "");
        var authorc = author + "<>" + mail;
        var datetime = date.TextContent;
        var maintext = reTag.Replace (message.InnerHtml, ""); // remove links placed for readability

        // A non-numeric data-id throws here and ends the parse of the whole page.
        int numberc = int.Parse (number);
        yield return new ReadCgiPost () {
          number = numberc,
          datetime = datetime,
          author = authorc,
          from = author,
          mail = mail,
          body = maintext,
          title = title
        };
      }
    }

    private static string ExtractTitle (string html)
    {
      var ma = reTitle.Match (html);
      if (!ma.Success)
        return null;
      return ma.Groups["title"].Value.Trim ();
    }
  }

    internal abstract class ReadCgiArticleReader : ArticleReaderBase
    {
        /// <summary>
        /// Strategies are tried in this order, and the first that yields at least one post wins. A
        /// page matching no layout gives an empty result rather than an error.
        /// </summary>
        private static readonly ReadCgiStrategy[] readStrategies = new ReadCgiStrategy[]
        {
      new ReadCgiStrategy3 (),
      new ReadCgiStrategy1 (),
      new ReadCgiStrategy2 ()
        };

        /// <summary>
        /// Highest post number seen; it is passed to RetrieveData as the skip count.
        /// </summary>
        private int readCount;

        protected abstract Encoding Encoding { get; }

        protected abstract void ResetReaderStatus();

        protected abstract void RetrieveData<T>(int skipCount, HttpWebResponseHandler<T> handler, T state);

        public sealed override void Reset()
        {
            readCount = 0;
            ResetReaderStatus();
        }

        public sealed override void GetNewCommentsImpl<T>(CommentArchiveHandler<T> handler, T _state)
        {
            RetrieveData(readCount, (response, error, state, totalCount, clcb) =>
            {
                var comments = new CommentArchive();
                comments.ResponseTime = DateTime.UtcNow;
                // With no response, an empty archive with the retrieval error goes to the handler.
                if (response == null)
                {
                    try { handler(comments, error, state); }
                    catch (Exception) { }
                    return;
                }

                try
                {
                    DateTime serverTime;
                    var serverTimeAsString = response.Headers[HttpResponseHeader.Date];
                    if (InvariantDateTime.TryParse(serverTimeAsString, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out serverTime))
                        comments.ServerTime = serverTime;
                    else
                    {
                        Console.WriteLine("FAILED PARSING FOR DATETIME: {0}", serverTimeAsString);
                        // Without a parsable Date header, the local response time is used for the
                        // comments, and the archive's ServerTime stays unset.
                        serverTime = comments.ResponseTime.Value;
                    }

                    var rs = NetUtility.GetPlainStream(response);
                    // A callback gets the decoded byte count before the buffer is rewound and
                    // read.
                    if (clcb != null)
                    {
                        var ms = new MemoryStream();
                        rs.CopyTo(ms);
                        clcb(ms.Position);
                        ms.Position = 0;
                        rs = ms;
                    }

                    // The whole page is decoded with the subclass's Encoding before any strategy
                    // sees it.
                    var sr = new StreamReader(rs, Encoding);
                    var html = sr.ReadToEnd();

                    ReadCgiPost[] posts = null;

                    foreach (var s in readStrategies)
                    {
                        // An exception thrown while a strategy enumerates, such as int.Parse on
                        // data-id, leaves this loop at once. Later strategies are not tried, and
                        // the error reaches the handler.
                        posts = s.ExtractPosts(html).ToArray();

                        if (posts.Length == 0)
                            continue;

                        break;
                    }

                    if (posts == null)
                        posts = Array.Empty<ReadCgiPost>();

                    foreach (var p in posts)
                    {
                        // Rebuilds a dat line from the from field, mail, date text, body and, for
                        // post 1 only, the title. Example: "Anon<>sage<>date<>hi<>Title", or an
                        // empty last field for later posts.
                        var cs = p.from + "<>" + p.mail + "<>" + p.datetime + "<>" + p.body + "<>" + (p.number == 1 ? p.title : "");
                        // Posts are not filtered by readCount here, so every post on the fetched
                        // page is added.
                        var comment = NichannelUtil.ParseCommentLine(serverTime, p.number, cs, CommentType.WebServer, false, false);
                        comments.Add(comment);

                        // Example: readCount 10 and posts 11 to 20 give 20.
                        readCount = Math.Max(readCount, p.number);
                    }
                }
                catch (Exception ex)
                {
                    // A retrieval error takes precedence over a parse error.
                    if (error == null)
                        error = ex;
                }
                finally
                {
                    try
                    {
                        response.Close();
                    }
                    catch { }
                }
                // Posts added before an error are still delivered; exceptions from the handler are
                // swallowed.
                try { handler(comments, error, state); }
                catch (Exception) { }
            }, _state);
        }

        protected ReadCgiArticleReader()
        {
        }
    }
}
