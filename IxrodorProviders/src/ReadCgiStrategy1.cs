/*
 * Parses the HTML of a read.cgi thread page into posts. It tries three layouts in turn: a dt/dd
 * list, span-based post divs, and div-based post divs. The first layout that yields any post wins.
 * Each raw author cell is then split into display name and mail, and the page title is attached to
 * every post.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;

namespace Ixrodor.Providers {
  internal class ReadCgiStrategy1 : ReadCgiStrategy {

    /// <summary>
    /// Matches one dt/dd entry with full-width colon separators. The body ends at the first
    /// "&lt;br&gt;&lt;br&gt;". Because Singleline is not set, "." does not cross a newline, so an
    /// entry that spans lines is not matched.
    /// </summary>
    static readonly Regex reComment = new Regex(
       @"<dt>(?<num>\d+) ：(?<author>[^：]+)：(?<datetime>((?!<dd>).)+)<dd>(?<body>((?!<br><br>).)+)<br><br>",
       RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Three alternatives are tried at each position: a mail link with its href, green-font markup
    /// for a name without mail, or a bold name. The first match found in the author cell is used.
    /// </summary>
    static readonly Regex reAuthor = new Regex(
      @"<a href=(?<mail>[^>]*)>(?<from>((?!</a>).)*)</a>|" +
      @"<font color=green>(?<from>((?!</font>).)*)</font>|" +
      @"<b>(?<from>([^<])*)</b>",
      RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only the first title element is used; a title containing other markup does not match.
    /// </summary>
    static readonly Regex reTitle = new Regex(
      @"<title>(?<title>[^<]+)</title>",
      RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled);

    protected readonly struct PostData {
      public readonly int number;
      public readonly string author;
      public readonly string datetime;
      public readonly string body;


      public PostData(int num, string a, string dt, string b) {
        this.number = num;
        this.author = a;
        this.datetime = dt;
        this.body = b;
      }
    }

    protected readonly struct AuthorInfo {
      public readonly string from;
      public readonly string mail;

      public AuthorInfo(string f, string m) {
        from = f;
        mail = m;
      }
    }

    /// <summary>
    /// The order of fallbacks matters. A page that matches the dt/dd pattern is never read as div
    /// markup, even if it also contains post divs.
    /// </summary>
    public override IEnumerable<ReadCgiPost> ExtractPosts(string html) {

      PostData[] pds = ExtractPosts1(html).ToArray();
      if (pds.Length == 0) {
        pds = ExtractPosts3(html).ToArray();
      }
      if (pds.Length == 0) {
        pds = ExtractPosts2(html).ToArray();
      }
      if (pds.Length == 0) return Array.Empty<ReadCgiPost>();

      var title = ExtractTitle(html);

      // The array is built eagerly, so author parsing runs once here and not on each enumeration.
      return pds.Select(p => {
        // An author cell without name markup is a plain name with no mail.
        var au = ExtractAuthor(p.author) ?? new AuthorInfo(p.author, "");
        return new ReadCgiPost() {
          number = p.number,
          datetime = p.datetime,
          author = p.author,
          from = au.from,
          mail = au.mail,
          body = p.body,
          title = title
        };
      }).ToArray();

    }

    string ExtractTitle(string html) {
      Match m = reTitle.Match(html);
      if (!m.Success) return null;
      return m.Groups["title"].Value.Trim();
    }
    AuthorInfo? ExtractAuthor(string author) {
      Match m = reAuthor.Match(author);
      if (!m.Success) return null;
      // Group values are empty, not null, when an alternative without that group matched; for
      // example, the green-font branch leaves mail empty.
      var from = m.Groups["from"].Value ?? "";
      var mail = m.Groups["mail"].Value ?? "";

      // Removes a fixed small-print notice, then any bold tags that wrap the name, and trims
      // trailing spaces.
      from = from.Replace("<small>転載ダメ&copy;2ch.net</small>", "").TrimEnd();
      from = TrimStart(TrimEnd(from, "</b>"), "<b>").TrimEnd();
      if (!string.IsNullOrEmpty(mail)) {
        // After trimming quotes, drops the first seven characters, which is the length of a
        // "mailto:" prefix.
        mail = mail.Trim('"').Substring(7);
      }

      return new AuthorInfo(from, mail);
    }

    /// <summary>
    /// Entries whose number is not a valid int are skipped silently.
    /// </summary>
    static IEnumerable<PostData> ExtractPosts1(string html) {
      foreach (Match m in reComment.Matches(html)) {
        var snum = m.Groups["num"].Value;
        var author = m.Groups["author"].Value;
        var datetime = m.Groups["datetime"].Value;
        var body = m.Groups["body"].Value;
        int num;
        if (int.TryParse(snum, out num)) {
          yield return new PostData(num, author, datetime, body);
        }
      }

    }

    #region Read Strategy 2

    /// <summary>
    /// Each post div is searched field by field. ExtractDiv stops at the next post div, so a
    /// missing field gives null rather than the next post's value.
    /// </summary>
    static IEnumerable<PostData> ExtractPosts2(string html) {

      for (int startIndex = 0 ; ; ) {
        int start = html.IndexOf("<div class=\"post\"", startIndex);
        if (start < 0) yield break;

        string strNum = ExtractDiv(html, start, "<div class=\"number\">");
        string author = ExtractDiv(html, start, "<div class=\"name\">");
        string strDateTime = ExtractDiv(html, start, "<div class=\"date\">");
        string message = ExtractDiv(html, start, "<div class=\"message\">");


        // Advancing by one makes the next IndexOf find the following post div; this also happens
        // when the current post is rejected.
        startIndex = start + 1;

        if (string.IsNullOrEmpty(strNum)) continue;
        if (string.IsNullOrEmpty(author)) continue;
        if (string.IsNullOrEmpty(strDateTime)) continue;
        if (string.IsNullOrEmpty(message)) continue;

        int number;
        // For example, "12:" or "12 " trims to "12" and parses as 12.
        if (!int.TryParse(strNum.TrimEnd(TRAILING_CHARS_OF_NUMBER), out number)) continue;

        yield return new PostData(number, author, strDateTime, message);

      }
    }

    #endregion

    #region Read Strategy 3

    /// <summary>
    /// Keeps "&lt;br&gt;" in any letter case and removes every other tag. Forms such as "&lt;br
    /// /&gt;" are removed too.
    /// </summary>
    static string ReplaceTagExceptBR(Match m) {
      if (string.Equals(m.Value, "<br>", StringComparison.OrdinalIgnoreCase)) {
        return m.Value;
      }
      return "";
    }

    static readonly Regex reTag = new Regex(
      @"<[^>]+>",
      RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Trailing separators that can follow a post number in both div layouts.
    /// </summary>
    static readonly char[] TRAILING_CHARS_OF_NUMBER = new[] { ' ', ':' };

    static readonly MatchEvaluator replTag = new MatchEvaluator(ReplaceTagExceptBR);

    /// <summary>
    /// Same loop as ExtractPosts2, with number, name and date in spans. When a uid span is present,
    /// it is appended to the date with a space, so a date "X" and uid "Y" become "X Y".
    /// </summary>
    static IEnumerable<PostData> ExtractPosts3(string html) {


      for (int startIndex = 0 ; ; ) {
        int start = html.IndexOf("<div class=\"post\"", startIndex);
        if (start < 0) yield break;

        string strNum = ExtractDiv(html, start, "<span class=\"number\">", "</span>");
        string author = ExtractDiv(html, start, "<span class=\"name\">", "</span>");
        string strDateTime = ExtractDiv(html, start, "<span class=\"date\">", "</span>");
        string uid = ExtractDiv(html, start, "<span class=\"uid\">", "</span>");
        string message = ExtractDiv(html, start, "<div class=\"message\">");

        if (!string.IsNullOrEmpty(uid)) {
          strDateTime += " " + uid;
        }

        startIndex = start + 1;

        if (string.IsNullOrEmpty(strNum)) continue;
        if (string.IsNullOrEmpty(author)) continue;
        if (string.IsNullOrEmpty(strDateTime)) continue;
        if (string.IsNullOrEmpty(message)) continue;

        int number;
        if (!int.TryParse(strNum.TrimEnd(TRAILING_CHARS_OF_NUMBER), out number)) continue;

        // Only the message is stripped of tags. The name keeps its markup so that ExtractAuthor
        // can still find link or bold markup.
        message = reTag.Replace(message, replTag);

        yield return new PostData(number, author, strDateTime, message);

      }
    }

    #endregion
  }

}
