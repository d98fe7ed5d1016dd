/*
 * Holds the live state of one article: its title, its comments keyed by number, drop and overflow
 * flags, and an estimate of the offset between server and client clocks. It raises events when any
 * of these change. Comments arrive through RegisterComment, either directly or through the reader
 * from CreateReader; for each successful fetch, that reader updates the clock offset, registers
 * the comments, and only then runs the caller's handler. The article ends when Board calls
 * SetDropped because it left the menu, or when an end-of-article comment triggers SetOverflowed.
 * OnTerminated fires at most once, for whichever of the two happens first. The comment list is
 * locked on its own object, while the flags and the offset are locked on the article itself.
 */
using System;
using System.Collections.Generic;

namespace Ixrodor
{
    public class Article
    {
        #region -Event-
        public event ArticleEventHandler OnUpdatedTitle;

        public event ArticleEventHandler OnDropped;

        public event ArticleEventHandler OnOverflowed;

        public event ArticleEventHandler OnTerminated;

        public event ArticleEventHandler OnUpdatedTimeIntervalFromServerToClient;

        public event CommentHandler<Article> OnNewCommentArrived;

        public event CommentHandler<Article> OnDifferentCommentArrived;

        public event ArticleEventHandler OnUpdatedLastCommentNumber;
        #endregion //-Event-

        private readonly Service service;

        private readonly ArticleDesc desc;

        /// <summary>
        /// Keyed and kept in order by comment number, one entry per number; the first comment
        /// registered for a number stays stored.
        /// </summary>
        private readonly SortedList<int, Comment> comments = new SortedList<int, Comment>();
        private string title;
        private bool dropped, overflow;

        /// <summary>
        /// The highest comment number registered so far; it starts at 0, so only a positive number
        /// can raise it.
        /// </summary>
        private int lastCommentNum;


        public Article(Service service, ArticleDesc desc)
        {
            this.service = service;
            this.desc = desc;
        }

        public Service Service { get { return this.service; } }

        public ArticleDesc Desc { get { return this.desc; } }

        public ArticleKey Key
        {
            get { return this.desc.Key; }
        }

        public System.Uri WebEntityUrl
        {
            get { return this.desc.WebEntityUrl; }
        }

        public string Title
        {
            get { return this.title; }
            set
            {
                this.title = value;

                // Only the first assignment fills OriginalTitle, and later sets change Title
                // alone; ArticleInfo.GetArticle overwrites OriginalTitle explicitly after setting
                // Title.
                if (this.OriginalTitle == null)
                {
                    this.OriginalTitle = value;
                }

                if (this.OnUpdatedTitle != null)
                {
                    this.OnUpdatedTitle(this);
                }
            }
        }

        public string OriginalTitle { get; set; }

        public bool IsDropped { get { return this.dropped; } }

        public bool IsOverflow { get { return this.overflow; } }

        public bool IsTerminated { get { return this.dropped || this.overflow; } }


        public int LastCommentNumber { get { return this.lastCommentNum; } }

        public override string ToString()
        {
            try
            {
                // If the key's ToString throws, the title is returned instead, and that may be
                // null.
                return this.Key.ToString();
            }
            catch
            {
                return this.Title;
            }
        }

        /// <summary>
        /// The old flags are read and the new one set under the lock, and the events are raised
        /// after it is released. A repeated call raises nothing, and OnTerminated is skipped if the
        /// article had already overflowed.
        /// </summary>
        internal void SetDropped()
        {
            var drop = false;
            var over = false;
            lock (this)
            {
                drop = this.dropped;
                over = this.overflow;
                this.dropped = true;
            }
            if (!drop)
            {
                if (this.OnDropped != null)
                {
                    this.OnDropped(this);
                }
                if (!over && this.OnTerminated != null)
                {
                    this.OnTerminated(this);
                }
            }
        }

        /// <summary>
        /// Mirror of SetDropped: OnOverflowed fires only on the first call, and OnTerminated fires
        /// only if the article was not already dropped.
        /// </summary>
        private void SetOverflowed()
        {
            var drop = false;
            var over = false;
            lock (this)
            {
                drop = this.dropped;
                over = this.overflow;
                this.overflow = true;
            }
            if (!over)
            {
                if (this.OnOverflowed != null)
                {
                    this.OnOverflowed(this);
                }
                if (!drop && this.OnTerminated != null)
                {
                    this.OnTerminated(this);
                }
            }
        }

        public Comment[] GetComments(CommentRange range, bool nullIfUnavailable = false)
        {
            lock (this.comments)
            {
                return range.TakeFrom(this.comments, nullIfUnavailable);
            }
        }

        public Comment FindComment(int number)
        {
            lock (this.comments)
            {
                Comment comment;
                if (this.comments.TryGetValue(number, out comment))
                {
                    return comment;
                }
                // Returns null when no comment with that number has been registered.
                return null;
            }
        }

        /// <summary>
        /// Both times must be UTC, and the exception names whichever one is not. The offset is
        /// response time minus server time, so it includes the network delay, and the smallest
        /// value seen is kept unless ServerClockChanged forces a replacement. For example, with 3 s
        /// stored, a later 2 s replaces it and a 5 s is ignored.
        /// </summary>
        internal void SetTimeIntervalFromServerToClient(CommentArchive response)
        {
            // Value throws when the time is missing; the reader wrapper checks HasValue on both
            // before calling.
            var serverTime = response.ServerTime.Value;
            var clientTime = response.ResponseTime.Value;
            if (serverTime.Kind != System.DateTimeKind.Utc)
            {
                throw new System.ArgumentException("server");
            }
            if (clientTime.Kind != System.DateTimeKind.Utc)
            {
                throw new System.ArgumentException("client");
            }

            var dt = clientTime - serverTime;
            lock (this)
            {
                if (!response.ServerClockChanged && this.dtFromServerToLocal.HasValue && dt >= this.dtFromServerToLocal.Value)
                {
                    return; // 更新不要
                }

                this.dtFromServerToLocal = dt;

                // This event is raised while still holding the lock on the article.
                if (this.OnUpdatedTimeIntervalFromServerToClient != null)
                {
                    this.OnUpdatedTimeIntervalFromServerToClient(this);
                }
            }
        }

        private TimeSpan? dtFromServerToLocal;

        /// <summary>
        /// Adds the stored offset, which is read without the lock; before any offset is known, the
        /// server time is returned unchanged.
        /// </summary>
        public DateTime ConvertTimeFromServerToClient(DateTime serverTime)
        {
            if (this.dtFromServerToLocal.HasValue)
            {
                return serverTime + this.dtFromServerToLocal.Value;
            }
            return serverTime;
        }

        public bool RegisterComment(Comment comment)
        {
            return RegisterComment(new Comment[] { comment });
        }

        /// <summary>
        /// Every comment in the batch counts: the new-comment events go for the new comments, the
        /// different-comment events for the stored numbers that came back different.
        /// </summary>
        public bool RegisterComment(IEnumerable<Comment> archive)
        {
            // The work is collected under the lock, and every event is raised only after it is
            // released.
            var comNew = new List<Comment>();
            var comDifferent = new List<Comment>();
            bool updLastCommentNum = false;
            bool overflow = false;
            lock (this.comments)
            {
                foreach (var com in archive)
                {
                    var number = com.Number;
                    Comment oldCom;
                    if (this.comments.TryGetValue(number, out oldCom))
                    {
                        // "Different" is decided by Comment's != operator; the stored comment is
                        // not replaced, so only the event reports the new version.
                        if (com != oldCom) comDifferent.Add(com);
                    }
                    else
                    {
                        this.comments[number] = com;
                        comNew.Add(com);
                        if (number > this.lastCommentNum)
                        {
                            updLastCommentNum = true;
                            this.lastCommentNum = number;
                        }
                    }

                    // The end-of-article check applies to new and already stored comments alike.
                    if (com.Type.IsEndOfArticle())
                    {
                        overflow = true;
                    }
                }
            }
            if (comNew.Count > 0)
            {
                if (this.OnNewCommentArrived != null)
                {
                    foreach (var com in comNew)
                    {
                        this.OnNewCommentArrived(this, com);
                    }
                }
                // Raised once per batch, after all new-comment events, and only if a new comment
                // raised the highest number.
                if (updLastCommentNum && this.OnUpdatedLastCommentNumber != null)
                {
                    this.OnUpdatedLastCommentNumber(this);
                }
            }
            if (comDifferent.Count > 0 && this.OnDifferentCommentArrived != null)
            {
                foreach (var com in comDifferent)
                {
                    this.OnDifferentCommentArrived(this, com);
                }
            }
            // Overflow is handled last, so listeners see every comment of the batch before
            // OnOverflowed and OnTerminated.
            if (overflow)
            {
                SetOverflowed();
            }
            // True when a comment in the batch was new or differed from the stored one.
            return comNew.Count > 0 || comDifferent.Count > 0;
        }

        public ArticleReader CreateReader(bool realtime = true)
        {
            var reader = this.service.CreateArticleReader(this.desc, realtime);
            return new AssociatedArticleReader(this, reader);
        }

        /// <summary>
        /// Wraps a service reader so that its results update this article before they reach the
        /// caller; Dispose and Reset are forwarded unchanged.
        /// </summary>
        sealed class AssociatedArticleReader : ArticleReader
        {
            private readonly Article article;
            private readonly ArticleReader reader;

            public AssociatedArticleReader(Article article, ArticleReader reader)
            {
                this.article = article;
                this.reader = reader;
            }

            protected override void DisposeImpl()
            {
                this.reader.Dispose();
            }

            public override void Reset()
            {
                this.reader.Reset();
            }

            public override void GetNewComments<T>(CommentArchiveHandler<T> handler, T state)
            {
                this.reader.GetNewComments<T>((comments, error, _state) =>
                {
                    // A failed fetch passes the error straight through and leaves the article
                    // untouched.
                    if (comments == null)
                    {
                        handler(null, error, _state);
                        return;
                    }

                    // The clock offset is updated only when both times are present, and before
                    // registration.
                    if (comments.ServerTime.HasValue && comments.ResponseTime.HasValue)
                    {
                        this.article.SetTimeIntervalFromServerToClient(comments);
                    }
                    this.article.RegisterComment(comments);
                    handler(comments, error, _state);
                }, state);
            }
        }
    }
}
