using System;
using System.Collections.Generic;
using System.Net;
 
using System.Threading;
using System.Threading.Tasks;

namespace Ixrodor
{
    /// <summary>
    /// Turns WebException timeouts into TimeoutException and logs HTTP status lines, then passes
    /// everything else through unchanged.
    /// </summary>
    public abstract class ArticleReaderBase : ArticleReader
    {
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
                                handler(result, new TimeoutException("通信がタイムアウトしました", webError), _state);
                                return;
                            }
                            else
                            {
                                var httpResponse = res as HttpWebResponse;
                                if (httpResponse != null)
                                {
                                    Console.WriteLine("[HTTP] {0}: {1} {2}", webError.Status, (int)httpResponse.StatusCode, httpResponse.StatusDescription);
                                }
                            }
                        }
                    }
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
            CommentArchive archive = null;
            Exception error = null;
            using (var signal = new ManualResetEvent(false))
            using (var t = Task.Factory.StartNew(() =>
            {
                try
                {
                    GetNewComments<int>((result, error_, state) =>
                    {
                        archive = result;
                        error = error_;
                        signal.Set();
                    }, 0);
                }
                catch (Exception ex)
                {
                    // A fetch that throws before its callback is reported as the callback's error.
                    error = ex;
                    signal.Set();
                }
            }, TaskCreationOptions.LongRunning))
            {
                // Waits for the callback signal first, then for the task, so both handles stay
                // alive until the callback has run.
                signal.WaitOne();
                t.Wait();
            }
            if (error != null)
            {
                throw error;
            }
            return archive;
        }
    }
}
