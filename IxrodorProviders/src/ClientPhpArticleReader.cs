/*
 * Fetches a thread's comments as JSON and turns them into a CommentArchive. GetNewCommentsImpl
 * asks the subclass's RetrieveData for a response, passing readCount as the skip count. It reads
 * the body with the subclass's Encoding, parses total_count, thread and comments, and keeps only
 * entries numbered above readCount. readCount then rises to the highest number delivered, so each
 * call picks up where the last stopped; Reset sets it back to 0 and lets the subclass clear its
 * own state. The handler is invoked once per response, and exceptions it throws are swallowed.
 */
using Ixrodor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrodor.Net;

namespace Ixrodor.Providers
{
  internal abstract class ClientPhpArticleReader : ArticleReaderBase
  {
    /// <summary>
    /// Highest comment number delivered so far; 0 means nothing has been read since creation or
    /// Reset.
    /// </summary>
    private int readCount;

    protected abstract Encoding Encoding { get; }

    protected abstract void ResetReaderStatus ();

    protected abstract void RetrieveData<T> (int skipCount, HttpWebResponseHandler<T> handler, T state);

    public ClientPhpArticleReader ()
    {
    }

    public sealed override void Reset ()
    {
      readCount = 0;
      ResetReaderStatus ();
    }

    public sealed override void GetNewCommentsImpl<T> (CommentArchiveHandler<T> handler, T _state)
    {
      RetrieveData (readCount, (response, error, state, comnum, clcb) =>
      {
        var comments = new CommentArchive();
        comments.ResponseTime = DateTime.UtcNow;
        // With no response, an empty archive carrying RetrieveData's error is delivered.
        if (response == null)
        {
          try { handler (comments, error, state); }
          catch (Exception) {}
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
            Console.WriteLine ("FAILED PARSING FOR DATETIME: {0}", serverTimeAsString);
            // Without a usable Date header, the local response time is given to each comment as
            // its server time, while the archive's ServerTime stays unset.
            serverTime = comments.ResponseTime.Value;
          }

          // A partial (206) response is rejected and reaches the handler as a
          // NotSupportedException.
          if (response.StatusCode == HttpStatusCode.PartialContent)
            throw new NotSupportedException ();

          var rs = NetUtility.GetPlainStream (response);
          // When a callback is given, the decoded body is buffered so the callback can be told its
          // byte count (ms.Position after the copy). The buffer is then rewound for parsing.
          if (clcb != null)
          {
            var ms = new MemoryStream ();
            rs.CopyTo (ms);
            clcb (ms.Position);
            ms.Position = 0;
            rs = ms;
          }

          int totalCount = comnum ?? 1;
          var json = new StreamReader (rs, Encoding).ReadToEnd ();

          // An empty or blank body is reported as an IOException.
          if (json.IsBlank())
            throw new IOException();

          var jsonNodeOptions = new JsonSerializerOptions
          {
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            IgnoreReadOnlyFields = true,
            IgnoreReadOnlyProperties = true,
            DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            UnknownTypeHandling = System.Text.Json.Serialization.JsonUnknownTypeHandling.JsonElement,
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.WriteAsString | System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
          };

          // A missing key or a wrong shape throws here and ends the whole parse, so that error
          // arrives with an empty archive.
          var dic = JsonSerializer.Deserialize<Dictionary<string, JsonNode>> (json, jsonNodeOptions);
          var serverTotalCount = dic["total_count"].GetValue<int>();
          // thread is an array read by position; its index 5 is the timestamp string copied into
          // every comment's fourth name field.
          var threadinfo = dic["thread"].AsArray();
          var comSrc = dic["comments"].AsArray();
          var threadNo = threadinfo[0].GetValue<long>();
          var threadTitle = threadinfo[2].GetValue<string>();
          var threadDesc = threadinfo[3].GetValue<string>();
          var threadTimestampStr = threadinfo[5].GetValue<string>();

          // Each comment is an array holding number, name, trip, timestamp, id, mail and body in
          // positions 0 to 6. Entries that are not arrays are skipped.
          foreach (var pnode in comSrc)
          {
            if (!(pnode is JsonArray))
              continue;
            try
            {
              var number = pnode[0].GetValue<int>();
              var name = pnode[1].GetValue<string>();
              var trip = pnode[2].GetValue<string>();
              var timestamp = pnode[3].GetValue<string>();
              var id = pnode[4].GetValue<string>();
              var mail = pnode[5].GetValue<string>();
              var bodySrc = pnode[6].GetValue<string>();

              var time = NichannelUtil.ParseTimestamp (timestamp);
              var body = NichannelUtil.ParseCommnentBody (bodySrc);

              var ctype = NichannelUtil.CheckCommentType (
                number, name, trip, mail, false/* aatrip */);

              // Entries with an unparsable timestamp are dropped, as are entries already delivered
              // (number not above readCount).
              if (!time.HasValue)
                continue;
              if (number <= readCount)
                continue;

              // NOTE: DO NOT use time to adjust server-clock.
              // Using responsetime to adjust-clock for making sense.
              var fixedDateTime = time.Value.AddHours(9.0);
              // The fields are name, trip, date line and thread timestamp. A time of 03:00 UTC
              // shows as 12:00 in the date line, as in "12:00:00.000 ID:ab12". The ddd day name is
              // written in the current culture.
              var ns = new[]
              {
                name,
                trip,
                fixedDateTime.ToString("yyyy/MM/dd(ddd) HH:mm:ss.fff") + " ID:" + id,
                threadTimestampStr
              };

              ctype |= CommentType.WebServer;
              // FirstRetrieve marks comments from the first fetch after creation or Reset.
              if (readCount == 0)
                ctype |= CommentType.FirstRetrieve;

              var comment = new Comment(
                number,
                time.Value,
                body,
                ns,
                ctype,
                serverTime
                );

              comments.Add (comment);
            }
            catch (Exception ex)
            {
              // A bad entry is logged and skipped; the other entries are still delivered.
              Console.WriteLine ("PARSE ERROR: {0}", pnode.ToString());
              Console.Write (ex);
            }
          }

          if (comments.Count > 0)
          {
            // Example: readCount 10 and comments 11 to 15 give 15. Math.Max keeps readCount from
            // moving backward.
            readCount = Math.Max(comments.Max(c => c.Number), readCount);
          }
        }
        catch (Exception ex)
        {
          // An error from RetrieveData takes precedence over a parse error.
          if (error is null)
            error = ex;
        }
        finally
        {
          try
          {
            response.Close ();
          }
          catch { }
        }
        // Comments parsed before an error are still delivered along with that error.
        try { handler (comments, error, state); }
        catch (Exception) { }
      }, _state);
    }
  }
}
