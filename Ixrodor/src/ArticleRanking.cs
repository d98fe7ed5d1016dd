using System.Collections.Generic;
using System.Linq;

namespace Ixrodor
{
    /// <summary>
    /// Compares each new menu order with the previous one and sorts articles into stable, rising,
    /// descending, new and dropped.
    /// </summary>
    public class ArticleRanking
    {
        private readonly List<ArticleInfo> ranking = new List<ArticleInfo>();
        private readonly List<ArticleInfo> stbl = new List<ArticleInfo>();
        private readonly List<ArticleInfo> rise = new List<ArticleInfo>();
        private readonly List<ArticleInfo> desc = new List<ArticleInfo>();
        private readonly List<ArticleInfo> make = new List<ArticleInfo>();
        private readonly List<ArticleInfo> drop = new List<ArticleInfo>();

        public ArticleRanking() { }

        public ArticleInfo this[int rank] { get { return this.ranking[rank]; } }

        public ArticleInfo[] StableArticles { get { return this.stbl.ToArray(); } }

        public ArticleInfo[] RisingArticles { get { return this.rise.ToArray(); } }

        public ArticleInfo[] DescentArticles { get { return this.desc.ToArray(); } }

        public ArticleInfo[] ComingArticles { get { return this.make.ToArray(); } }

        public ArticleInfo[] DroppedArticles { get { return this.drop.ToArray(); } }

        /// <summary>
        /// Returns how many articles moved, appeared or vanished; stable ones are not counted.
        /// Example: previous [A,B], new [B,C] gives B rising, A dropped, C new: 3.
        /// </summary>
        public int Update(ArticleInfo[] list)
        {
            var MovedCnt = 0;
            var found = new bool[list.Length];
            this.stbl.Clear();
            this.rise.Clear();
            this.desc.Clear();
            this.make.Clear();
            this.drop.Clear();

            for (var i = 0; i < this.ranking.Count; i++)
            {
                var pair = this.ranking[i];
                var j = list.Length - 1;
                for (; j >= 0; j--)
                {
                    if (list[j].Key == pair.Key)
                    {
                        found[j] = true;
                        break;
                    }
                }
                if (j < 0)
                {
                    this.drop.Add(pair);
                    MovedCnt++;
                }
                else
                {
                    // A smaller index in the new list means a higher rank, hence rising.
                    if (j < i)
                    {
                        this.rise.Add(pair);
                        MovedCnt++;
                    }
                    else if (j > i)
                    {
                        this.desc.Add(pair);
                        MovedCnt++;
                    }
                    else
                    {
                        this.stbl.Add(pair);
                    }
                }
            }

            for (var i = 0; i < list.Length; i++)
            {
                if (!found[i])
                {
                    this.make.Add(list[i]);
                    MovedCnt++;
                }
            }

            // The new list becomes the baseline for the next call.
            this.ranking.Clear();
            this.ranking.AddRange(list);
            return MovedCnt;
        }
    }
}
