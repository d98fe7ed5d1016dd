/*
 * Defines the abstract base for site plug-ins and the static entry points that query every
 * plug-in. The static Services list is composed from lib*.dll files, and its order decides which
 * service wins in SearchBoard, SearchArticle and ParseUrl. Each instance keeps its own boards and
 * articles in dictionaries, each locked on itself. GetBoard and GetArticle create missing entries
 * through overridable factories, while FindBoard and FindArticle only look them up. Most public
 * methods forward to protected Impl members that subclasses supply. The blocking overloads wrap
 * the callback forms with Utility.WaitForCallback and rethrow any error that the callback
 * reported.
 */
using System;
using System.IO;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Collections.Generic;

namespace Ixrodor {
    public delegate void ArticleInfoEventHandler(ArticleInfo[] ainfoList);
    public delegate void ArticleMenuHandler(ArticleMenu result, Exception error);
    /// <summary>
    /// Carries the server's own time beside the result; CreateArticleMenu wraps it into an
    /// ArticleMenu with the local request and response times.
    /// </summary>
    public delegate void ArticleMenuHandlerRaw(ArticleInfo[] result, DateTime? serverTime, Exception error);

    public abstract class Service {
        /// <summary>
        /// Guarded by locking the dictionary itself. Nothing in this class removes entries, so an
        /// article stays cached for the life of the service.
        /// </summary>
        private readonly Dictionary<ArticleKey, Article> articles = new Dictionary<ArticleKey, Article>();
        private readonly Dictionary<BoardKey, Board> boards = new Dictionary<BoardKey, Board>();

        /// <summary>
        /// Target of the ImportMany composition; being static, it is filled once and shared by all
        /// callers.
        /// </summary>
        private class Factory {
            [ImportMany]
            public Service[] services;
        }
        private static readonly Factory factory = new Factory();

        /// <summary>
        /// Filled lazily by Hosts and kept afterwards.
        /// </summary>
        private string[] hosts;

        public Service() {
        }

        public static Service[] Services {
            get {
                // The first check runs without the lock, so once composition has run, readers skip
                // locking entirely.
                if (factory.services != null) return factory.services;
                lock (typeof(Service)) {
                    if (factory.services == null) {
                        // Plug-ins are loaded from lib*.dll in the current directory. Before
                        // composing, libparallel.dll is deleted from it, and any failure to delete
                        // is ignored.
                        var catalog = new DirectoryCatalog(".", "lib*.dll");
                        try {
                            File.Delete(Path.Combine(catalog.FullPath, "libparallel.dll"));
                        } catch { }
                        new CompositionContainer(catalog).ComposeParts(factory);
                    }
                }
                return factory.services;
            }
        }

        /// <summary>
        /// Overrides replace the host list that IsTargetUrl matches against.
        /// </summary>
        public virtual string[] Hosts {
            get {
                // Defaults to the domain alone and is cached on first use.
                if (hosts == null) hosts = new[] { Domain };
                return hosts;
            }
        }

        /// <summary>
        /// Tuning defaults that subclasses may override; nothing in this class reads them.
        /// </summary>
        public virtual int CommentCountLimit {
            get { return int.MaxValue; }
        }

        public virtual bool NeedScheduling {
            get { return true; }
        }

        public virtual int MaximumReadParallelism {
            get { return 2; }
        }

        public virtual TimeSpan MinimumReadInterval {
            get { return TimeSpan.FromSeconds(10); }
        }

        public virtual TimeSpan MaximumReadInterval {
            get { return TimeSpan.FromSeconds(60); }
        }

        public abstract string Domain { get; }

        /// <summary>
        /// Looks only at boards already cached in each service and never creates one. It forces
        /// plug-in composition on first use.
        /// </summary>
        public static Board SearchBoard(BoardKey boardKey) {
            foreach (var service in Services) {
                var board = service.FindBoard(boardKey);
                if (board != null) return board;
            }
            return null;
        }

        /// <summary>
        /// Like SearchBoard, this finds only articles some service has already created.
        /// </summary>
        public static Article SearchArticle(ArticleKey articleKey) {
            foreach (var service in Services) {
                var article = service.FindArticle(articleKey);
                if (article != null) return article;
            }
            return null;
        }

        public static Service ParseUrl(string location, out BoardDesc? bdesc, out ArticleDesc? adesc) {
            // Only absolute, well-formed URLs are tried, and the first service that claims one
            // wins; otherwise both outputs are null.
            if (Uri.IsWellFormedUriString(location, UriKind.Absolute)) {
                var uri = new Uri(location);
                foreach (var service in Services) {
                    if (service.ParseUrl(uri, out bdesc, out adesc)) return service;
                }
            }
            bdesc = null;
            adesc = null;
            return null;
        }

        protected virtual bool IsTargetUrl(Uri location) {
            foreach (var host in Hosts) {
                // An entry starting with "." matches any host ending with it. A plain entry
                // matches itself or any subdomain, e.g. "example.net" matches "bbs.example.net".
                if (host.StartsWith(".", StringComparison.Ordinal)) {
                    // With entry ".example.net", "bbs.example.net" matches but "example.net"
                    // itself does not.
                    if (location.Host.EndsWith(host, StringComparison.OrdinalIgnoreCase)) return true;
                } else {
                    if (string.Equals(location.Host, host, StringComparison.OrdinalIgnoreCase)) return true;
                    // The added dot keeps "badexample.net" from matching the entry "example.net".
                    if (location.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checking the host first means ParseUrlImpl only sees URLs whose host matches this
        /// service's Hosts. On a mismatch both outputs are set to null.
        /// </summary>
        public bool ParseUrl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc) {
            if (!IsTargetUrl(location)) {
                bdesc = null;
                adesc = null;
                return false;
            }
            return ParseUrlImpl(location, out bdesc, out adesc);
        }

        protected abstract bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc);

        public Uri GetWebPageUrl(BoardDesc bdesc) {
            return GetWebPageUrlImpl(bdesc);
        }

        public Uri GetWebPageUrl(ArticleDesc adesc) {
            return GetWebPageUrlImpl(adesc);
        }

        /// <summary>
        /// By default the web page is the descriptor's own WebEntityUrl; services override this
        /// when the browser page differs.
        /// </summary>
        protected virtual Uri GetWebPageUrlImpl(BoardDesc bdesc) {
            return bdesc.WebEntityUrl;
        }

        protected virtual Uri GetWebPageUrlImpl(ArticleDesc adesc) {
            return adesc.WebEntityUrl;
        }

        protected abstract void CreateArticleMenuImpl(BoardDesc desc, ArticleMenuHandlerRaw handler);

        public void CreateArticleMenu(BoardDesc desc, ArticleMenuHandler handler) {
            // The request time is taken before the call and the response time inside the callback,
            // so the menu records both.
            var t0 = DateTime.UtcNow;
            // The callback may run later and on another thread; the board lookup and the timing
            // both happen there.
            CreateArticleMenuImpl(desc, delegate (ArticleInfo[] result, DateTime? srv, Exception error) {
                var t1 = DateTime.UtcNow;

                Board board = FindBoard(desc.Key);
                // Only a board already cached on this service gets the menu, so this call never
                // creates a board.
                if (board != null && result != null) {
                    board.ProcessMenu(result);
                }
                // The handler gets an ArticleMenu even when error is set or result is null, so it
                // must check error itself.
                handler(new ArticleMenu(t0, t1, srv, result), error);
            });
        }

        public ArticleMenu CreateArticleMenu(BoardDesc desc) {
            ArticleMenu  menu = null;
            Exception    err  = null;

            Utility.WaitForCallback(done => CreateArticleMenu(desc, delegate (ArticleMenu result, Exception error) {
                menu = result;
                err  = error;
                done();
            }));

            // Rethrows the callback's error, as the other blocking calls do, so a failed request is
            // not taken for a menu without threads.
            if (err != null) throw err;
            return menu;
        }

        /// <summary>
        /// Blocking helper for subclasses over the callback overload of the same name; the out
        /// parameter tells the two apart.
        /// </summary>
        protected ArticleInfo[] CreateArticleMenuImpl(BoardDesc desc, out DateTime? serverTime) {
            DateTime? st  = null;
            ArticleInfo[] menu = null;
            Exception err  = null;

            Utility.WaitForCallback(done => CreateArticleMenuImpl(desc, delegate (ArticleInfo[] result, DateTime? srvtime, Exception error) {
                menu = result;
                st   = srvtime;
                err  = error;
                done();
            }));

            // Rethrows the callback's error so the caller sees the failure instead of a null menu.
            if (err != null) throw err;
            serverTime = st;
            return menu;
        }

        public Article FindArticle(ArticleKey key) {
            Article article = null;

            lock (articles) {
                // Missing keys give null; this never calls CreateArticleImpl.
                if (articles.TryGetValue(key, out article)) return article;
                return null;
            }
        }

        public Article GetArticle(ArticleDesc desc) {
            Article article = null;

            lock (articles) {
                if (articles.TryGetValue(desc.Key, out article)) return article;
                // Creation runs inside the lock, so each key gets at most one article per service.
                return articles[desc.Key] = CreateArticleImpl(desc);
            }
        }

        /// <summary>
        /// Called while the articles lock is held, so it runs once per new key and blocks other
        /// lookups on this service until it returns.
        /// </summary>
        protected virtual Article CreateArticleImpl(ArticleDesc desc) {
            return new Article(this, desc);
        }

        /// <summary>
        /// Two reader sources: one built from a descriptor, with a realtime flag, and one that
        /// reads from a given stream.
        /// </summary>
        protected abstract ArticleReader CreateArticleReaderImpl(ArticleDesc desc, bool realtime);
        protected abstract ArticleReader CreateArticleReaderImpl(Stream stream);

        public Board FindBoard(BoardKey key) {
            Board board = null;

            lock (boards) {
                // Missing keys give null; this never calls CreateBoardImpl.
                if (boards.TryGetValue(key, out board)) return board;
                return null;
            }
        }

        public Board GetBoard(BoardDesc desc) {
            Board board = null;

            lock (boards) {
                if (boards.TryGetValue(desc.Key, out board)) return board;
                // Creation runs inside the lock, so each key gets at most one board per service.
                return boards[desc.Key] = CreateBoardImpl(desc);
            }
        }

        /// <summary>
        /// Called while the boards lock is held, like CreateArticleImpl.
        /// </summary>
        protected virtual Board CreateBoardImpl(BoardDesc desc) {
            return new Board(this, desc);
        }

        public virtual bool ReadComment<T>(ArticleDesc desc, int? first, int? last, CommentArchiveHandler<T> handler, T state) {
            // Range form: count is passed as null.
            return ReadComment(desc, first, last, null, handler, state);
        }

        public virtual bool ReadComment<T>(ArticleDesc desc, int? count, CommentArchiveHandler<T> handler, T state) {
            // Count form: first and last are passed as null.
            return ReadComment(desc, null, null, count, handler, state);
        }

        /// <summary>
        /// The base service reads nothing and returns false; only overriding services support
        /// reading by range or count.
        /// </summary>
        protected virtual bool ReadComment<T>(ArticleDesc desc, int? first, int? last, int? count, CommentArchiveHandler<T> handler, T state) {
            return false;
        }

        public ArticleReader CreateArticleReader(ArticleDesc desc, bool realtime) {
            return CreateArticleReaderImpl(desc, realtime);
        }

        public ArticleReader CreateArticleReader(Stream stream) {
            return CreateArticleReaderImpl(stream);
        }

        /// <summary>
        /// Subclasses decide how a stored comment is split into contents for the given article.
        /// </summary>
        protected abstract CommentContents ExtractCommectContentsImpl(ArticleKey articleKey, Comment comment);

        public CommentContents ExtractCommectContents(ArticleKey articleKey, Comment comment) {
            return ExtractCommectContentsImpl(articleKey, comment);
        }

        /// <summary>
        /// Classifies a comment from its number, body lines and raw data fields; the rules belong
        /// to each service.
        /// </summary>
        protected abstract CommentType CheckCommentTypeImpl(int number, string[] body, string[] data);

        public CommentType CheckCommentType(int number, string[] body, string[] data) {
            return CheckCommentTypeImpl(number, body, data);
        }

        public string[] BuildCommentData(int number, DateTime time, string[] body, string author, string trip, string mail, string hash) {
            return BuildCommentDataImpl(number, time, body, author, trip, mail, hash);
        }

        /// <summary>
        /// The base throws NotSupportedException, so only services that override this can build
        /// comment data.
        /// </summary>
        protected virtual string[] BuildCommentDataImpl(int number, DateTime time, string[] body, string author, string trip, string mail, string hash) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Starts a post to the given article; the session's behaviour is up to each service.
        /// </summary>
        protected abstract PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body);

        public PostingSession CreatePostingSession(ArticleDesc desc, string author, string mailto, string[] body) {
            return CreatePostingSessionImpl(desc, author, mailto, body);
        }
    }
}
