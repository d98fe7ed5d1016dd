/*
 * Represents one board. Through SnapshotContainer, it takes menu snapshots from the service.
 * ProcessMenu compares each menu against the live article list, raises events for articles that
 * appeared and disappeared, and marks the live Article of each disappeared entry as dropped.
 * GetCpmForEachArticles estimates comments per minute from the snapshots, and falls back to
 * comment count over age when that fails. BoardDesc pairs a board key with its URL, normalized to
 * end in a slash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrodor
{
    public class Board : SnapshotContainer<BoardSnapshot>
    {
        #region -Event-
        public event ArticleInfoEventHandler OnNewArticlesAppeared;

        public event ArticleInfoEventHandler OnArticlesDisappeared;
        #endregion // -Event-


        private readonly Service service;
        private readonly BoardDesc desc;
        string title;

        private readonly Dictionary<ArticleKey, ArticleInfo>
            livelist = new Dictionary<ArticleKey, ArticleInfo>();


        public Board(Service service, BoardDesc desc)
        {
            this.service = service;
            this.desc = desc;
        }

        public Service Service { get { return this.service; } }

        public BoardKey Key
        {
            get { return this.desc.Key; }
        }

        public BoardDesc Desc
        {
            get { return this.desc; }
        }

        public string Name
        {
            get { return this.desc.Name; }
        }

        public System.Uri WebEntityUrl
        {
            get { return this.desc.WebEntityUrl; }
        }

        public string Title
        {
            get { return this.title; }
            // string.Intern throws ArgumentNullException for null, so the title cannot be cleared.
            set { this.title = string.Intern(value); }
        }

        /// <summary>
        /// 0レスの記録をなんぼから取るか…
        /// </summary>
        public int CommentCountLimit { get { return this.service.CommentCountLimit; } }

        /// <summary>
        /// A null result from the service is passed on together with its error, without building a
        /// snapshot.
        /// </summary>
        protected override void CreateSnapshotImpl(SnapshotHandler<BoardSnapshot> handler)
        {
            this.service.CreateArticleMenu(
                this.desc,
                (result, error) =>
                {
                    if (result != null)
                    {
                        handler(new BoardSnapshot(result), error);
                    }
                    else
                    {
                        handler(null, error);
                    }
                });
        }

        /// <summary>
        /// Returns null both when no menu came back and when the menu has no response list.
        /// </summary>
        protected override BoardSnapshot CreateSnapshotImpl()
        {
            var menu = this.service.CreateArticleMenu(this.desc);
            if (menu == null || !menu.HasResponse)
            {
                return null;
            }
            return new BoardSnapshot(menu);
        }


        /// <summary>
        /// Returns null when there is no snapshot; otherwise the articles listed in list[0] are
        /// rated.
        /// </summary>
        public Dictionary<ArticleInfo, double?> GetCpmForEachArticles()
        {
            if (!this.HasSnapshot)
            {
                return null;
            }

            var result = new Dictionary<ArticleInfo, double?>();

            var list = this.snapshots.GetSnapshots();
            var menu = list[0].ArticleCollection;
            foreach (var ainfo in menu)
            {
                // 取得してないやつはだめ
                if (ainfo.CommentCount > this.CommentCountLimit) continue;

                var idxsets = list.ToDictionary(ss => ss, ss => ss.ArticleCollection.Select(a => a.Key).ToList());

                // For each snapshot that lists the article, this takes its timestamp and count,
                // keeps the earliest time for each distinct count, and then keeps the first two
                // counts in snapshot order.
                var steps =
                    list.Select(ss => new { snapshot = ss, index = idxsets[ss].IndexOf(ainfo.Key) })
                        .Where(item => item.index >= 0)
                        .Select(item => new { item.snapshot, info = item.snapshot.ArticleCollection[item.index] })
                        .Select(item => new { time = item.snapshot.Timestamp, count = item.info.CommentCount })
                        .GroupBy(item => item.count)
                        .Select(grp => grp.OrderBy(item => item.time).First())
                        .Take(2)
                        .ToArray();

                if (steps.Length > 1)
                {
                    // Take(2) caps the steps at two, so sigma is 1 and the weighted sum reduces to
                    // the count change. For example, 50 comments at 12:10 and 40 at 12:00 give
                    // (50-40)/10 min = 1.0 per minute.
                    var timeInterval = steps[0].time - steps[steps.Length - 1].time;
                    var sigma = steps.Length - 1;
                    var weightedSum = 0d;

                    for (var i = 0; i < steps.Length - 1; i++)
                    {
                        var before = steps[i];
                        var after = steps[i + 1];
                        var dt = before.time - after.time;
                        var deltaCount = before.count - after.count;

                        weightedSum += deltaCount * dt.TotalSeconds / timeInterval.TotalSeconds * (sigma - i);
                    }

                    result[ainfo] = weightedSum / (sigma * (sigma + 1) / 2d) / timeInterval.TotalMinutes;
                }
            }

            // Fallback when no article showed two distinct counts. It uses count divided by
            // minutes since creation, at least 1 minute: 30 comments 10 minutes old gives 3.0, and
            // 30 comments 20 s old gives 30. Articles without a creation date are omitted.
            if (result.Count == 0)
            {
                foreach (var ainfo in list[0].ArticleCollection)
                {
                    if (ainfo.CommentCount > this.CommentCountLimit) continue;

                    if (!ainfo.CreationDate.HasValue) continue;

                    var timeInterval = list[0].Timestamp - ainfo.CreationDate.Value;

                    result[ainfo] = ainfo.CommentCount / Math.Max(1, timeInterval.TotalMinutes);
                }
            }

            return result;
        }

        internal void ProcessMenu(ArticleInfo[] menu)
        {
            // Skipping null and empty menus keeps them from marking every live article as
            // disappeared.
            if (menu == null) return;
            if (menu.Length == 0) return;

            // ToDictionary throws ArgumentException if the menu lists the same key twice.
            var newlist = menu.ToDictionary(value => value.Key);
            List<ArticleInfo> appeared = null, disappeared = null;
            lock (this.livelist)
            {
                foreach (var pair in this.livelist.ToArray())
                {
                    if (!newlist.ContainsKey(pair.Key))
                    {
                        Utility.Add(ref disappeared, pair.Value);
                        this.livelist.Remove(pair.Key);
                    }
                }

                for (var i = 0; i < menu.Length; i++)
                {
                    // An entry already live is not replaced, so livelist keeps the ArticleInfo
                    // from when the article first appeared.
                    if (!this.livelist.ContainsKey(menu[i].Key))
                    {
                        this.livelist[menu[i].Key] = menu[i];
                        Utility.Add(ref appeared, menu[i]);
                    }
                }
            }
            // Events are raised after the lock is released; the disappeared event goes out before
            // the live articles are dropped.
            if (disappeared != null)
            {
                if (this.OnArticlesDisappeared != null)
                {
                    this.OnArticlesDisappeared(disappeared.ToArray());
                }
                foreach (var info in disappeared)
                {
                    // Only articles the service already tracks get SetDropped.
                    var article = this.service.FindArticle(info.Key);
                    if (article != null)
                    {
                        article.SetDropped();
                    }
                }
            }
            if (appeared != null)
            {
                if (this.OnNewArticlesAppeared != null)
                {
                    this.OnNewArticlesAppeared(appeared.ToArray());
                }
            }
        }
    }
    public struct BoardDesc : IEquatable<BoardDesc>
    {
        public static System.Uri ParseWebEntityUrl(string url)
        {
            var uri = new System.Uri(url);
            if (uri.AbsolutePath.EndsWith("/"))
            {
                return uri;
            }
            else
            {
                return new System.Uri(string.Format("{0}{1}/{2}",
                    uri.GetLeftPart(System.UriPartial.Authority),
                    uri.AbsolutePath,
                    uri.Query));
            }
        }

        public static BoardDesc Parse(BoardKey key, string value)
        {
            return new BoardDesc(key, ParseWebEntityUrl(value));
        }

        public static BoardDesc Create(BoardKey key, string domain, string boardName)
        {
            // Always builds an http URL from the domain and board name.
            return Parse(key, "http://" + domain + "/" + boardName);
        }

        public readonly BoardKey Key;
        public readonly System.Uri WebEntityUrl;

        public BoardDesc(BoardKey key, System.Uri webEntityUrl)
        {
            this.Key = key;
            this.WebEntityUrl = webEntityUrl;
        }

        public string Name { get { return this.Key.Name; } }

        public static implicit operator BoardKey(BoardDesc self)
        {
            return self.Key;
        }

        #region IEquatable<BoardDesc> メンバ

        public static bool operator ==(BoardDesc a, BoardDesc b)
        {
            // Uri's == compares the two URLs by value, not by reference.
            return a.Key == b.Key && a.WebEntityUrl == b.WebEntityUrl;
        }

        public static bool operator !=(BoardDesc a, BoardDesc b)
        {
            return a.Key != b.Key || a.WebEntityUrl != b.WebEntityUrl;
        }

        public bool Equals(BoardDesc other)
        {
            return this == other;
        }

        #endregion ////

        public override bool Equals(object obj)
        {
            if (obj is BoardDesc)
            {
                return Equals((BoardDesc)obj);
            }
            else
            {
                return false;
            }
        }

        public override string ToString()
        {
            return this.WebEntityUrl.ToString();
        }

        public override int GetHashCode()
        {
            return this.Key.GetHashCode();
        }
    }

}
