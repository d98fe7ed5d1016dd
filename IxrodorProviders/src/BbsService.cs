/*
 * Fetches a board's subject.txt asynchronously, turns each matching line into an ArticleInfo and
 * passes the whole list to the caller's handler. It builds read, menu, posting and referer URLs
 * from the host, BasePath and the board and thread names. Subclasses supply Encoding and can
 * override BasePath, the URL builders, the title cleanup and the menu filter. BasePath is checked
 * in the constructor, so every URL builder can simply concatenate it. It also reads locally saved
 * .dat streams and formats outgoing comment fields in the boards' local time.
 */
using Ixrodor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Ixrodor.Net;

namespace Ixrodor.Providers
{
  internal abstract class BbsService : Service
  {
    /// <summary>
    /// Text encoding of the board. Here only the default MenuEncoding reads it, so subject.txt is
    /// decoded with it unless MenuEncoding is overridden.
    /// </summary>
    public abstract Encoding Encoding { get; }

    protected BbsService ()
    {
      // BasePath must be empty or a relative path ending in "/", such as "bbs/". The URL builders
      // put it right after the host's "/" and right before the next segment, so "/bbs/" or "bbs"
      // throws here.
      var bp = BasePath;
      if (bp != string.Empty)
      {
        if (bp.StartsWith ("/") || !bp.EndsWith ("/"))
          throw new TypeInitializationException (GetType ().FullName, null);
      }
    }

    public virtual Encoding MenuEncoding { get { return Encoding; } }

    protected virtual string BasePath { get { return string.Empty; } }

    /// <summary>
    /// Matches a subject.txt line such as "123.dat&lt;&gt;Some title (42)": file is "123.dat",
    /// title is "Some title " and num is 42. Title runs up to the last parenthesised number. With
    /// the comma separator, file runs up to the last comma that still leaves a title.
    /// </summary>
    private static readonly Regex reSubject =
      new Regex (@"^(?<file>[^<]+)(,|<>)(?<title>.+)\((?<num>[0-9]+)\)$",
        RegexOptions.ExplicitCapture | RegexOptions.Compiled);
    protected sealed override void CreateArticleMenuImpl (BoardDesc desc, ArticleMenuHandlerRaw handler)
    {
      var menuUrl = GetArticleMenuUrl (desc);
      var req = NetUtility.CreateDefaultRequest (menuUrl, false, true);
      req.AllowAutoRedirect = true;
      req.Timeout = 10000;
      req.ReadWriteTimeout = 3000;

      // リクエストがキャッシュストアを参照しないように設定する
      req.CachePolicy = new RequestCachePolicy (RequestCacheLevel.Reload);

      // When the response arrives, handler is called once at the end. It gets the items gathered
      // so far, the server time (null if the Date header is missing or unparsable) and any
      // exception, so a failure part-way still delivers the earlier items.
      req.BeginGetResponse (ar =>
      {
        var items = new List<ArticleInfo> ();
        DateTime? serverTime = default (DateTime?);
        Exception error = null;
        try
        {
          using (var res = (HttpWebResponse)req.EndGetResponse (ar))
          {
            try
            {
              DateTime serverTimeAsDateTime;
              var serverTimeAsString = res.Headers[HttpResponseHeader.Date];
              // The Date header is read as UTC. A missing header leaves serverTime null without
              // logging anything.
              if (InvariantDateTime.TryParse (serverTimeAsString, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out serverTimeAsDateTime))
                serverTime = serverTimeAsDateTime;
              else if (serverTimeAsString != null)
                Console.WriteLine ("FAILED PARSING FOR DATETIME: {0}", serverTimeAsString);

              // Holds the keys already seen. The stored index is never read; only presence
              // matters, so the first line for a thread wins and later duplicates are dropped.
              var dic = new Dictionary<ArticleKey, int> ();

              using (var rs = NetUtility.GetPlainStream (res))
              using (var sr = new StreamReader (rs, MenuEncoding))
              {
                string line;
                // Reading stops at the first empty line as well as at the end of the stream, so
                // nothing after a blank line is listed.
                while (!string.IsNullOrEmpty (line = sr.ReadLine ()))
                {
                  var m = reSubject.Match (line);
                  if (m.Success)
                  {
                    var ak = new ArticleKey (this, desc.Name, m.Groups["file"].Value);
                    if (!dic.ContainsKey (ak) && !ak.Name.StartsWith ("924" /* ad items */))
                    {
                      var ad = GetArticleDesc (desc, ak);
                      // The title is trimmed at the end, dropping the space before "(42)", and
                      // then HTML-decoded. Both this raw title and the subclass's friendly version
                      // are kept.
                      var originalTitle = HttpUtility.HtmlDecode (m.Groups["title"].Value.TrimEnd ());
                      var title = GetUserFriendlyArticleTitle (originalTitle);
                      // num is all digits, but a value beyond int range makes int.Parse throw,
                      // which ends the menu with an error and the items read so far.
                      var count = int.Parse (m.Groups["num"].Value);
                      // The key is recorded before the IsProperArticleOfMenu filter runs, so a
                      // filtered thread's later duplicates are also skipped.
                      dic[ak] = items.Count;
                      int timestamp = 0;
                      var creationDate = default (DateTime?);
                      // A purely numeric thread name is taken as seconds since the Unix epoch and
                      // becomes the creation date; any other name leaves it null.
                      if (int.TryParse (ad.Key.Name, out timestamp))
                        creationDate = new DateTime (1970, 1, 1).AddSeconds (timestamp);
                      var aitem = new ArticleInfo (this, ad, originalTitle, title, count, creationDate);
                      if (IsProperArticleOfMenu (aitem))
                        items.Add (aitem);
                    }
                  }
                }
              }
            }
            finally
            {
              res.Close ();
            }
          }
        }
        catch (Exception ex)
        {
          // Any failure, including one from the request itself, is passed to the handler rather
          // than thrown.
          error = ex;
        }
        handler (items.ToArray (), serverTime, error);
      }, null);
    }

    /// <summary>
    /// Reads a thread saved as .dat lines, the format DatRecorder writes, in its Shift_JIS.
    /// </summary>
    protected override ArticleReader CreateArticleReaderImpl (Stream stream)
    {
      return new StreamArticleReader (stream, Encoding.GetEncoding ("Shift_JIS"));
    }

    /// <summary>
    /// Its first GetNewComments returns every line of the stream, numbered from 1; later ones
    /// return nothing new until Reset.
    /// </summary>
    sealed class StreamArticleReader : ArticleReader
    {
      private readonly Stream stream;
      private readonly Encoding encoding;
      private readonly List<Comment> comments = new List<Comment> ();
      /// <summary>
      /// Set only after the whole stream has been parsed, so the stream is read once and later
      /// calls serve the cached list.
      /// </summary>
      private bool loaded;
      /// <summary>
      /// Count of cached comments already handed out.
      /// </summary>
      private int readCount;

      public StreamArticleReader (Stream stream, Encoding encoding)
      {
        this.stream = stream;
        this.encoding = encoding;
      }

      /// <summary>
      /// The reader owns the stream it was given and disposes it here.
      /// </summary>
      protected override void DisposeImpl ()
      {
        stream.Dispose ();
      }

      public override void Reset ()
      {
        readCount = 0;
      }

      public override void GetNewComments<T> (CommentArchiveHandler<T> handler, T state)
      {
        var archive = new CommentArchive ();
        try
        {
          if (!loaded)
          {
            // The StreamReader is not disposed, so the stream stays open until DisposeImpl.
            var reader = new StreamReader (stream, encoding);
            string line;
            // Numbers follow physical line position from 1, so a line that ParseCommentLine
            // rejects (returns null for) still uses up its number.
            for (var number = 1; (line = reader.ReadLine ()) != null; number++)
            {
              var comment = NichannelUtil.ParseCommentLine (archive.RequestTime, number, line, CommentType.LocalStream, false, false);
              if (comment != null)
                comments.Add (comment);
            }
            loaded = true;
          }
        }
        catch (Exception ex)
        {
          // On a read or parse error the handler gets a null archive, and loaded stays false.
          handler (null, ex, state);
          return;
        }
        // Skip(readCount) passes only comments not delivered yet. After Reset, the cached list is
        // replayed from the first comment without touching the stream.
        archive.AddRange (comments.Skip (readCount));
        readCount = comments.Count;
        handler (archive, null, state);
      }
    }

    /// <summary>
    /// Menu filter hook; the default keeps every thread.
    /// </summary>
    protected virtual bool IsProperArticleOfMenu (ArticleInfo ai)
    {
      return true;
    }

    /// <summary>
    /// Hook for cleaning a menu title; the default returns it unchanged.
    /// </summary>
    protected virtual string GetUserFriendlyArticleTitle (string title)
    {
      return title;
    }

    protected virtual ArticleDesc GetArticleDesc (BoardDesc boardDesc, ArticleKey articleKey)
    {
      // With BasePath "bbs/" and board "news", the read path is "bbs/test/read.cgi/news" on the
      // board's host; the thread name is passed separately.
      return ArticleDesc.Create (articleKey, boardDesc.WebEntityUrl.Host, BasePath + "test/read.cgi/" + articleKey.BoardName, articleKey.Name);
    }

    protected virtual string GetArticleMenuUrl (BoardDesc desc)
    {
      // With BasePath "bbs/" and board "news", the path is /bbs/news/subject.txt on the board's
      // host.
      return string.Format ("http://{0}/{1}{2}/subject.txt", desc.WebEntityUrl.Host, BasePath, desc.Name);
    }

    protected override string[] BuildCommentDataImpl (int number, DateTime time, string[] body, string author, string trip, string mail, string hash)
    {
      // A trip is wrapped to close and reopen bold text, and gets a leading space only when there
      // is an author. Author "Anon" with trip "Xyz" gives "Anon </b>Xyz <b>"; the trip alone gives
      // "</b>Xyz <b>".
      if (!string.IsNullOrEmpty (trip))
      {
        trip = string.Format ("</b>{0} <b>", trip);
        if (!string.IsNullOrEmpty (author))
          trip = " " + trip;
      }
      // Hash "ab12" becomes " ID:ab12"; an empty or null hash adds nothing.
      if (!string.IsNullOrEmpty (hash))
        hash = string.Format (" ID:{0}", hash);
      // Returns name-with-trip, mail (empty when null) and the time with an optional " ID:"
      // suffix, in that order. The UTC time is written in the boards' UTC+9, the reverse of
      // NichannelUtil.ParseTimestamp.
      return new[]
      {
        string.Format ("{0}{1}", author, trip),
        mail ?? "",
        string.Format ("{0}{1}", time.AddHours (9).ToInvariantString ("yyyy/MM/dd HH:mm:ss.FFF"), hash),
      };
    }

    protected override PostingSession CreatePostingSessionImpl (ArticleDesc desc, string author, string mailto, string[] body)
    {
      // The board and thread names come from desc; the posting and referer URLs come from the
      // overridable builders below.
      var postUrl = GetPostingUrl (desc);
      var refererUrl = GetRefererUrlForPosting (desc);
      var session = new Nichannel.PostingSessionImpl (
          desc, postUrl, refererUrl,
          desc.BoardName, desc.ArticleName, author, mailto, body);
      return session;
    }

    protected virtual string GetPostingUrl (ArticleDesc desc)
    {
      // Posts go to BasePath + "test/bbs.cgi?guid=ON" on the thread's host.
      return string.Format ("http://{0}/{1}test/bbs.cgi?guid=ON", desc.WebEntityUrl.Host, BasePath);
    }

    protected virtual string GetRefererUrlForPosting (ArticleDesc desc)
    {
      // The referer is the thread's read.cgi page and ends in "/". BasePath "bbs/", board "news"
      // and thread "123" give the path /bbs/test/read.cgi/news/123/.
      return string.Format ("http://{0}/{1}test/read.cgi/{2}/{3}/", desc.WebEntityUrl.Host, BasePath, desc.BoardName, desc.ArticleName);
    }
  }
}
