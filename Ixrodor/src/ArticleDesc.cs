/*
 * Builds article descriptors from a key plus a web URL string, normalising that URL on the way in.
 * Create assembles an http URL from domain, board and article names and hands it to Parse, which
 * runs ParseWebEntityUrl before the constructor stores both values. The descriptor converts
 * implicitly to its key, and ArticleName and BoardName are read from the key's permanent URL, not
 * from the web URL.
 */
using System;

namespace Ixrodor
{
    /// <summary>
    /// Pairs a key with the web URL; equality needs both, but the hash uses only the key, which
    /// stays consistent since equal values share a key.
    /// </summary>
    public struct ArticleDesc : IEquatable<ArticleDesc>
    {
        public static System.Uri ParseWebEntityUrl(string url)
        {
            // Null throws ArgumentNullException with no parameter name; a relative or malformed
            // string throws from the Uri constructor instead.
            if (url == null)
            {
                throw new ArgumentNullException();
            }
            var uri = new System.Uri(url);
            if (uri.AbsolutePath.EndsWith("/"))
            {
                uri = new System.Uri(string.Format("{0}{1}{2}",
                    uri.GetLeftPart(System.UriPartial.Authority),
                    uri.AbsolutePath.TrimEnd('/'),
                    uri.Query));
            }
            return uri;
        }

        public static ArticleDesc Parse(ArticleKey key, string webEntityUrl)
        {
            return new ArticleDesc(key, ParseWebEntityUrl(webEntityUrl));
        }

        public static ArticleDesc Create(ArticleKey key, string domain, string boardName, string articleName)
        {
            return Parse(key, "http://" + domain + "/" + boardName.Trim('/') + "/" + articleName);
        }

        public readonly ArticleKey Key;
        public readonly System.Uri WebEntityUrl;

        public ArticleDesc(ArticleKey key, System.Uri webEntityUrl)
        {
            this.Key = key;
            this.WebEntityUrl = webEntityUrl;
        }

        public static implicit operator ArticleKey(ArticleDesc self)
        {
            return self.Key;
        }

        /// <summary>
        /// Read from the key, so this throws when the key is invalid.
        /// </summary>
        public string ArticleName { get { return this.Key.Name; } }

        public string BoardName { get { return this.Key.BoardName; } }

        #region IEquatable<ArticleDesc> メンバ

        public static bool operator ==(ArticleDesc a, ArticleDesc b)
        {
            return a.Key == b.Key && a.WebEntityUrl == b.WebEntityUrl;
        }

        public static bool operator !=(ArticleDesc a, ArticleDesc b)
        {
            return a.Key != b.Key || a.WebEntityUrl != b.WebEntityUrl;
        }

        public bool Equals(ArticleDesc other)
        {
            return this == other;
        }

        #endregion ////

        public override bool Equals(object obj)
        {
            if (obj is ArticleDesc)
            {
                return Equals((ArticleDesc)obj);
            }
            else
            {
                return false;
            }
        }

        public override string ToString()
        {
            // A default-constructed value has a null web URL and throws here.
            return this.WebEntityUrl.ToString();
        }

        public override int GetHashCode()
        {
            return this.Key.GetHashCode();
        }
    }
}
