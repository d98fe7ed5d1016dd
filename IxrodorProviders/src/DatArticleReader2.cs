/*
 * Turns text lines fetched by a subclass into numbered comments and reports only those not yet
 * delivered. GetNewCommentsImpl asks RetrieveData for lines and passes it the count already read.
 * The callback routes into HandleData, which parses each new line through ParseComment and
 * collects the results in a CommentArchive. HandleData then calls the caller's handler once. The
 * readCount field is the shared state: it advances per new line, and only Reset returns it to
 * zero.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;

namespace Ixrodor.Providers
{
    abstract class DatArticleReader2 : ArticleReaderBase
    {
        protected delegate void TextResponseHandler<T>(string[] contents, string timestamp, Exception error, T state, int? baseCommentNum = null);

        private int readCount;

        /// <summary>
        /// Zeroing the count makes the next fetch deliver every line again from the first, and
        /// ResetReaderStatus then clears whatever the subclass keeps.
        /// </summary>
        public sealed override void Reset()
        {
            this.readCount = 0;
            this.ResetReaderStatus();
        }

        public sealed override void GetNewCommentsImpl<T>(CommentArchiveHandler<T> handler, T _state)
        {
            this.RetrieveData(this.readCount, (contents, timestamp, error, state, comnum) =>
            {
                this.HandleData(handler, contents, timestamp, error, comnum, state);
            }, _state);
        }

        private void HandleData<T>(CommentArchiveHandler<T> handler, string[] contents, string timestamp, Exception error, int? baseCommentNum, T state)
        {
            var response = new CommentArchive();
            response.ResponseTime = DateTime.UtcNow;

            // Null contents means retrieval failed, so the handler gets an empty archive with the
            // retrieval error, and anything it throws is swallowed.
            if (contents == null)
            {
                try
                {
                    handler(response, error, state);
                }
                catch (Exception) { }
                return;
            }

            try
            {
                DateTime serverTime;
                // The timestamp is the reference time for parsing comments; if it can't be parsed,
                // the local response time is used and ServerTime stays unset.
                if (InvariantDateTime.TryParse(timestamp, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out serverTime))
                {
                    response.ServerTime = serverTime;
                }
                else
                {
                    System.Console.WriteLine("FAILED PARSING FOR DATETIME: {0}", timestamp);
                    serverTime = response.ResponseTime.Value;
                }

                bool isDiffResponse = false;
                if (isDiffResponse && contents[0] != "")
                {
                    this.Reset();
                    throw new WebException("差分コンテンツが不正です。", WebExceptionStatus.ReceiveFailure);
                }

                // Lines are numbered from baseCommentNum, or from 1 when the subclass gives none.
                int commentNum = isDiffResponse ? (this.readCount + 1) : (baseCommentNum ?? 1);
                foreach (var entry in contents.Skip(isDiffResponse ? 1 : 0))
                {
                    int thisCommentNum = commentNum++;
                    // Lines at or below readCount were delivered before. For example, with
                    // readCount 5 and eight lines numbered 1 to 8, only comments 6, 7 and 8 are
                    // added, and readCount ends at 8. The count rises before parsing, so a line
                    // that fails or parses to null is never retried.
                    if (thisCommentNum > this.readCount)
                    {
                        ++this.readCount;
                        try
                        {
                            var comm = this.ParseComment(serverTime, thisCommentNum, entry, isDiffResponse);
                            if (comm == null) continue;
                            response.Add(comm);
                        }
                        catch (FormatException)
                        {
                            System.Console.WriteLine("PARSE ERROR [{0}]: {1}", thisCommentNum, entry);
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine("PARSE ERROR [{0}]: {1}", thisCommentNum, entry);
                            System.Console.Write(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is reported only when retrieval had no error of its own, and
                // comments added before it are still delivered.
                if (error == null) error = ex;
            }

            try
            {
                handler(response, error, state);
            }
            catch (Exception) { }
        }

        protected abstract System.Text.Encoding Encoding { get; }
        protected abstract void ResetReaderStatus();
        protected abstract void RetrieveData<T>(int skipCount, TextResponseHandler<T> handler, T state);

        /// <summary>
        /// The default parses each line as a web-server comment and passes the incremental flag
        /// through.
        /// </summary>
        protected virtual Comment ParseComment(DateTime responseUtcTime, int number, string entry, bool incremental)
        {
            return NichannelUtil.ParseCommentLine(responseUtcTime, number, entry, CommentType.WebServer, incremental: incremental, shitaraba: false);
        }
    }
}
