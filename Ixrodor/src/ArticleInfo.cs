/*
 * Immutable record of one article as listed in a board menu: its descriptor, display and original
 * titles, comment count and optional creation date. Two values are equal only when both key and
 * comment count match, so the same article with a new count compares unequal. Hashing uses the key
 * alone, which stays consistent with that equality. GetArticle turns the record into the service's
 * live Article and copies the titles onto it.
 */
using System;

namespace Ixrodor
{
    public struct ArticleInfo : IEquatable<ArticleInfo>
    {
        public readonly Service Service;
        public readonly ArticleDesc Desc;
        private readonly string title;
        private readonly string originalTitle;
        private readonly int commentCount;
        public readonly DateTime? CreationDate;

        public ArticleInfo(
            Service service, ArticleDesc desc, 
            string title, string userFriendlyTitle,
            int count, DateTime? creationDate
            )
        {
            this.Service = service;
            this.Desc = desc;
            // The parameter named title becomes OriginalTitle, and userFriendlyTitle becomes
            // Title.
            this.originalTitle = title;
            this.title = userFriendlyTitle;
            this.commentCount = count;
            this.CreationDate = creationDate;
        }

        /// <summary>
        /// Uses the same string for both the display title and the original title.
        /// </summary>
        public ArticleInfo(Service service, ArticleDesc desc, string title, int count, DateTime? creationDate)
            : this(service, desc, title, title, count, creationDate)
        {
        }

        public ArticleKey Key
        {
            get { return this.Desc.Key; }
        }

        public string Title
        {
            get { return this.title; }
        }

        public string OriginalTitle
        {
            get { return this.originalTitle; }
        }

        public int CommentCount
        {
            get { return this.commentCount; }
        }

        public string TraditionalTitle
        {
            // For example, title "Foo" with 12 comments gives "Foo (12)".
            get { return this.title + " (" + this.commentCount.ToString() + ")"; }
        }


        public static implicit operator ArticleDesc(ArticleInfo self)
        {
            return self.Desc;
        }

        #region IEquatable<ArticleInfo> メンバ

        public static bool operator ==(ArticleInfo a, ArticleInfo b)
        {
            return a.Key == b.Key && a.commentCount == b.commentCount;
        }

        public static bool operator !=(ArticleInfo a, ArticleInfo b)
        {
            return a.Key != b.Key || a.commentCount != b.commentCount;
        }

        public bool Equals(ArticleInfo other)
        {
            return this == other;
        }

        #endregion ////

        public override bool Equals(object obj)
        {
            if (obj is ArticleInfo)
            {
                return Equals((ArticleInfo)obj);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The key alone is enough because equal values always share a key.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Key.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("[{0}] {1} ({2})", this.Key, this.title, this.commentCount);
        }

        /// <summary>
        /// Each call overwrites the live article's titles, which raises its OnUpdatedTitle, and
        /// then resets OriginalTitle over the value the Title setter may have captured.
        /// </summary>
        public Article GetArticle()
        {
            var article = this.Service.GetArticle(this.Desc);
            article.Title = this.Title;
            article.OriginalTitle = this.OriginalTitle;
            return article;
        }
    }
}
