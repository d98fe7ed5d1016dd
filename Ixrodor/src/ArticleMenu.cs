/*
 * Holds the result of one board-menu fetch: the local request and response times, an optional
 * server time, and the listed articles. The two-argument constructor records only the times and
 * leaves the list null, so HasResponse is false; callers check it before using Collection, the
 * indexer or enumeration. IArticleMenuStore receives menus together with the board they came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrodor
{
    public class ArticleMenu : IEnumerable<ArticleInfo>
    {
        public readonly DateTime RequestLocalTime, RespondLocalTime;
        public readonly DateTime? RespondServerTime;
        private readonly ArticleInfo[] list;

        public ArticleMenu(DateTime reqTime, DateTime resTime)
        {
            RequestLocalTime = reqTime;
            RespondLocalTime = resTime;
        }

        /// <summary>
        /// Requires a non-null list and UTC request and response times. The server time is
        /// converted with ToUniversalTime, which treats Unspecified kind as local.
        /// </summary>
        public ArticleMenu(
            DateTime reqTime, DateTime resTime, DateTime? serverTime,
            ArticleInfo[] list)
        {
            if (list == null)
            {
                throw new System.ArgumentNullException("list");
            }
            if (reqTime.Kind != DateTimeKind.Utc)
            {
                throw new System.ArgumentException();
            }
            if (resTime.Kind != DateTimeKind.Utc)
            {
                throw new System.ArgumentException();
            }

            RequestLocalTime = reqTime;
            RespondLocalTime = resTime;
            if (serverTime.HasValue)
            {
                // Converted to UTC so it can be compared with the UTC local times.
                RespondServerTime = serverTime.Value.ToUniversalTime();
            }
            this.list = list;
        }

        public bool HasResponse { get { return this.list != null; } }

        public ArticleInfo[] Collection { get { return this.list; } }

        public ArticleInfo this[int index] { get { return this.list[index]; } }

        #region IEnumerable<ArticleInfo> メンバ

        public IEnumerator<ArticleInfo> GetEnumerator()
        {
            return this.list.AsEnumerable().GetEnumerator();
        }

        #endregion

        #region IEnumerable メンバ

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        #endregion ////
    }


    public interface IArticleMenuStore
    {
        void Store(ArticleMenu menu, BoardDesc boardDesc);
    }
}
