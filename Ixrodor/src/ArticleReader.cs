/*
 * Defines the reader contract for fetching newly posted comments in callback and blocking forms,
 * plus the archive those calls produce. ArticleReaderBase seals the callback form, forwards it to
 * GetNewCommentsImpl and rewrites the error on its way back to the caller's handler. The
 * parameterless GetNewComments hands the callback form to Utility.WaitForCallback, reads what the
 * callback captured and rethrows any error.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Ixrodor
{
    /// <summary>
    /// Turns WebException timeouts into TimeoutException and logs HTTP status lines, then passes
    /// everything else through unchanged.
    /// </summary>
    public abstract class ArticleReaderBase : ArticleReader
    {
        /// <summary>
        /// Sealed so derived readers cannot skip the error conversion; they implement
        /// GetNewCommentsImpl instead.
        /// </summary>
        public sealed override void GetNewComments<T>(CommentArchiveHandler<T> handler, T state)
        {
            GetNewCommentsImpl<T>(
                (result, error, _state) =>
                {
                    if (error != null)
                    {
                        if (error is WebException)
                        {
                            var webError = ((WebException)error);
                            var res = webError.Response;
                            if (webError.Status == WebExceptionStatus.Timeout)
                            {
                                // The handler still receives the partial result; the original
                                // WebException becomes the inner exception, and the return keeps
                                // the handler from being called twice.
                                handler(result, new TimeoutException("通信がタイムアウトしました", webError), _state);
                                return;
                            }
                            else
                            {
                                var httpResponse = res as HttpWebResponse;
                                if (httpResponse != null)
                                {
                                    // Other HTTP failures are only logged with status, numeric
                                    // code and description, then passed on unchanged below.
                                    Console.WriteLine("[HTTP] {0}: {1} {2}", webError.Status, (int)httpResponse.StatusCode, httpResponse.StatusDescription);
                                }
                            }
                        }
                    }
                    // Reached on success, on non-web errors and on non-timeout web errors alike.
                    handler(result, error, _state);
                }, state);
        }

        public abstract void GetNewCommentsImpl<T>(CommentArchiveHandler<T> handler, T state);
    }



    public class CommentArchive : List<Comment>
    {
        public DateTime? ResponseTime;

        public DateTime? ServerTime;

        public bool ServerClockChanged;

        /// <summary>
        /// Stamped with the current UTC time when the archive is created.
        /// </summary>
        public DateTime RequestTime = DateTime.UtcNow;


        public CommentArchive() { }
    }

    public abstract class ArticleReader : DisposableImpl
    {
        /// <summary>
        /// 流したコメントの進歩度をリセットして、最初に流れるコメントから流しなおすことを要求します。
        /// </summary>
        public abstract void Reset();

        public abstract void GetNewComments<T>(CommentArchiveHandler<T> handler, T state);

        /// <summary>
        /// 流れてきたコメントを取得して返します。
        /// </summary>
        public CommentArchive GetNewComments()
        {
            // The state value 0 is a dummy; the lambda captures its outputs instead.
            CommentArchive archive = null;
            Exception error = null;
            Utility.WaitForCallback(done => GetNewComments<int>((result, error_, state) =>
            {
                archive = result;
                error = error_;
                done();
            }, 0));
            if (error != null)
            {
                // Throwing the captured exception here replaces its stack trace with this
                // location.
                throw error;
            }
            return archive;
        }
    }
}
