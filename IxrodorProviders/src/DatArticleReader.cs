/*
 * Reads comment lines from an HTTP response that a subclass fetches, turns each new line into a
 * Comment and hands the batch to the caller's handler. The readCount field is the shared state:
 * Reset zeroes it, RetrieveData receives it as the skip count, and the response callback raises it
 * once per line it takes in, so later reads yield only new comments. A 206 partial response is
 * treated as a diff that must open with an empty line, and its numbering continues from readCount;
 * a full response numbers from the callback's comnum, or 1. The callback closes the response and
 * calls the handler once, passing errors rather than throwing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;


using Ixrodor.Providers;
using Ixrodor.Net;

namespace Ixrodor.Providers
{
    internal abstract class DatArticleReader : ArticleReaderBase
    {
        /// <summary>
        /// Count of lines taken in so far; lines numbered at or below it are skipped as already
        /// read.
        /// </summary>
        private int readCount;

        /// <summary>
        /// The StreamReader decodes the response body with this encoding.
        /// </summary>
        protected abstract Encoding Encoding { get; }

        /// <summary>
        /// Zeroes the line count before clearing subclass status, so the next read starts again
        /// from the first comment.
        /// </summary>
        public sealed override void Reset()
        {
            readCount = 0;
            ResetReaderStatus();
        }
        protected abstract void ResetReaderStatus();

        public sealed override void GetNewCommentsImpl<T>(CommentArchiveHandler<T> handler, T _state)
        {
            // The callback gets the response or an error, the caller's state, an optional first
            // comment number and an optional callback that is told the body length.
            RetrieveData(readCount, delegate (HttpWebResponse response, Exception error, T state, int? comnum, Action<long> clcb)
            {
                // The local receipt time is stamped first, so even an error report carries it.
                CommentArchive archive = new CommentArchive();
                archive.ResponseTime = DateTime.UtcNow;
                // No response means the fetch failed; the empty archive goes to the handler with
                // the error, and anything the handler throws is swallowed.
                if (response == null)
                {
                    try
                    {
                        handler(archive, error, state);
                    }
                    catch (Exception)
                    {
                    }
                    return;
                }

                try
                {
                    DateTime responseUtcTime;
                    // When the Date header is missing or unparseable, ServerTime stays unset and
                    // the local receipt time is passed to ParseComment instead.
                    string sDate = response.Headers[HttpResponseHeader.Date];
                    if (InvariantDateTime.TryParse(sDate, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out responseUtcTime))
                        archive.ServerTime = responseUtcTime;
                    else
                    {
                        Console.WriteLine("FAILED PARSING FOR DATETIME: {0}", sDate);
                        responseUtcTime = archive.ResponseTime.Value;
                    }

                    bool isPartial = response.StatusCode == HttpStatusCode.PartialContent;
                    Stream input = NetUtility.GetPlainStream(response);
                    // clcb needs the body length before parsing, so the whole body is copied to
                    // memory, the copied byte count (Position after CopyTo) is reported, and the
                    // rewound buffer is read in place of the network stream.
                    if (clcb != null) // before generating the stream reader, some websites may take time to do important stuff.
                    {
                        var buffer = new MemoryStream();
                        input.CopyTo(buffer);

                        clcb.Invoke(buffer.Position);
                        buffer.Position = 0;

                        input = buffer;
                    }
                    StreamReader rd = new StreamReader(input, Encoding);

                    if (isPartial)
                    {
                        // If the diff's first line is missing or not empty, counting is reset and
                        // the WebException is caught below as the reported error, so the next read
                        // starts over.
                        string line = rd.ReadLine();
                        if (line == null || line.Length > 0)
                        {
                            this.Reset();
                            throw new WebException("差分コンテンツが不正です。", WebExceptionStatus.ReceiveFailure);
                        }
                    }

                    // Example: with readCount 10, the first line after the blank in a diff is
                    // comment 11; a full body numbers from comnum, or 1 when it is null.
                    int commentNumber = isPartial ? readCount + 1 : comnum ?? 1;
                    string l;
                    while ((l = rd.ReadLine()) != null)
                    {
                        int cn = commentNumber++;
                        // With comnum null and readCount 10, a full body skips its first ten lines
                        // and parses from the eleventh.
                        if (cn <= readCount)
                            continue;

                        // The count rises before parsing, so a line that fails or yields null is
                        // still consumed and never retried.
                        readCount++;
                        try
                        {
                            Comment c = ParseComment(responseUtcTime, cn, l, isPartial);
                            if (c == null)
                                continue;
                            archive.Add(c);
                        }
                        catch (FormatException)
                        {
                            // A bad line is logged and skipped; the rest of the batch goes on.
                            Console.WriteLine("PARSE ERROR [{0}]: {1}", cn, l);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("PARSE ERROR [{0}]: {1}", cn, l);
                            Console.Write(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error the fetch already reported is kept; comments parsed before this
                    // failure stay in the archive.
                    if (error == null)
                        error = ex;
                }
                finally
                {
                    try
                    {
                        // Close failures are ignored so the handler still runs.
                        response.Close();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    handler(archive, error, state);
                }
                catch (Exception)
                {
                }
            }, _state);
        }
        /// <summary>
        /// Subclasses may override this to parse another line format; returning null drops the line
        /// without an archive entry.
        /// </summary>
        protected virtual Comment ParseComment(DateTime responseUtcTime, int number, string entry, bool incremental)
        {
            return NichannelUtil.ParseCommentLine(responseUtcTime, number, entry, CommentType.WebServer, incremental, false);
        }

        /// <summary>
        /// Gets the number of lines already counted and must invoke the handler with the response
        /// or an error.
        /// </summary>
        protected abstract void RetrieveData<T>(int skipCount, HttpWebResponseHandler<T> handler, T state);
    }
}
