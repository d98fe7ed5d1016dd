using System;

namespace Ixrodor
{
    /// <summary>
    /// Identity of an article is its permanent URL alone; Invalid holds a null URL.
    /// </summary>
    public struct ArticleKey : IEquatable<ArticleKey>
    {
        public static ArticleKey Parse(string url)
        {
            if (url == null)
            {
                throw new ArgumentNullException();
            }
            var uri = new System.Uri(url);
            // Trailing slashes are removed so keys with and without them compare equal.
            if (uri.AbsolutePath.EndsWith("/"))
            {
                // Scheme, host, port and query survive the rebuild; a fragment does not.
                uri = new System.Uri(string.Format("{0}{1}{2}",
                    uri.GetLeftPart(System.UriPartial.Authority),
                    uri.AbsolutePath.TrimEnd('/'),
                    uri.Query));
            }
            return new ArticleKey(uri);
        }

        public readonly System.Uri PermanentUrl;

        public static readonly ArticleKey Invalid = new ArticleKey(null);

        /// <summary>
        /// The only way to store a null URL, used by Invalid; Parse always passes a non-null one.
        /// </summary>
        private ArticleKey(System.Uri permanentUrl)
        {
            this.PermanentUrl = permanentUrl;
        }

        public ArticleKey(BoardKey boardKey, string articleName)
        {
            // Unlike the service-based constructor, the article name is appended as given, so
            // "123.dat" here does not equal the key built from "123".
            this.PermanentUrl = new System.Uri(boardKey.PermanentUrl + "/" + articleName);
        }

        public ArticleKey(Service service, string boardName, string articleName)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            if (boardName == null)
            {
                throw new ArgumentNullException("boardName");
            }
            if (articleName == null)
            {
                throw new ArgumentNullException("articleName");
            }
            // The extension is dropped from the article name, so "123.dat" and "123" give the same
            // key.
            this.PermanentUrl = new Uri(
                string.Format(
                    "http://{0}/{1}/{2}",
                    service.Domain, boardName,
                    System.IO.Path.GetFileNameWithoutExtension(articleName)));
        }

        /// <summary>
        /// Same result as the service-based constructor, with the domain passed directly.
        /// </summary>
        [Obsolete]
        public ArticleKey(string domain, string boardName, string articleName)
        {
            if (domain == null)
            {
                throw new ArgumentNullException("domain");
            }
            if (boardName == null)
            {
                throw new ArgumentNullException("boardName");
            }
            if (articleName == null)
            {
                throw new ArgumentNullException("articleName");
            }
            this.PermanentUrl = new System.Uri(
                string.Format(
                    "http://{0}/{1}/{2}",
                    domain, boardName,
                    System.IO.Path.GetFileNameWithoutExtension(articleName)));
        }

        /// <summary>
        /// True for Invalid and for default(ArticleKey), both of which hold a null URL.
        /// </summary>
        public bool IsInvaild { get { return (this.PermanentUrl == null); } }

        /// <summary>
        /// Last path segment: for "/board/123" this is "123". Throws on an invalid key.
        /// </summary>
        public string Name
        {
            get
            {
                var path = this.PermanentUrl.AbsolutePath;
                var i = path.LastIndexOf('/');
                return path.Substring(i + 1);
            }
        }

        /// <summary>
        /// Path between the leading slash and the last slash: "/board/123" gives "board".
        /// </summary>
        public string BoardName
        {
            get
            {
                var path = this.PermanentUrl.AbsolutePath;
                var i = path.LastIndexOf('/');
                // Nested paths keep their slashes, "/a/b/123" giving "a/b"; a path with a single
                // slash such as "/123" makes the length -1 and throws ArgumentOutOfRangeException.
                return path.Substring(1, i - 1);
            }
        }

        #region IEquatable<ArticleKey> メンバ

        public static bool operator ==(ArticleKey a, ArticleKey b)
        {
            // Uri's operator compares by value and treats two nulls as equal, so Invalid equals
            // default(ArticleKey).
            return a.PermanentUrl == b.PermanentUrl;
        }

        public static bool operator !=(ArticleKey a, ArticleKey b)
        {
            return a.PermanentUrl != b.PermanentUrl;
        }

        public bool Equals(ArticleKey other)
        {
            return this == other;
        }

        #endregion ////

        public override bool Equals(object obj)
        {
            if (obj is ArticleKey)
            {
                return Equals((ArticleKey)obj);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Invalid keys hash to 0 to avoid dereferencing a null URL.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.PermanentUrl == null)
            {
                return 0;
            }
            // Uri's hash follows Uri equality, so keys that compare equal hash alike.
            return this.PermanentUrl.GetHashCode();
        }

        public override string ToString()
        {
            if (this.IsInvaild)
            {
                // Invalid keys give a fixed string instead of throwing on the null URL.
                return "http://invalid.ixrodor.example/";
            }
            return this.PermanentUrl.ToString();
        }
    }
}
