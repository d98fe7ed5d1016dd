/*
 * Compares the latest menu order with the previous one and sorts the previous articles into
 * stable, rising, falling and dropped, and the unseen ones into coming. Update clears the five
 * result lists, refills them, replaces the stored ranking with the new list and returns how many
 * articles moved.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixrodor
{
    public class ArticleRanking
    {
        /// <summary>
        /// The previous menu order, where index 0 is the top position.
        /// </summary>
        private readonly List<ArticleInfo> ranking = new List<ArticleInfo>();
        private readonly List<ArticleInfo> stable = new List<ArticleInfo>();
        private readonly List<ArticleInfo> rise = new List<ArticleInfo>();
        private readonly List<ArticleInfo> descent = new List<ArticleInfo>();
        private readonly List<ArticleInfo> coming = new List<ArticleInfo>();
        private readonly List<ArticleInfo> drop = new List<ArticleInfo>();

        public ArticleRanking() { }

        public ArticleInfo this[int rank] { get { return this.ranking[rank]; } }

        public ArticleInfo[] StableArticles { get { return this.stable.ToArray(); } }

        public ArticleInfo[] RisingArticles { get { return this.rise.ToArray(); } }

        public ArticleInfo[] DescentArticles { get { return this.descent.ToArray(); } }

        public ArticleInfo[] ComingArticles { get { return this.coming.ToArray(); } }

        public ArticleInfo[] DroppedArticles { get { return this.drop.ToArray(); } }

        public int Update(ArticleInfo[] list)
        {
            var movedCount = 0;
            // Marks new-list positions matched to a previous article; those left unmarked are
            // counted as coming.
            var found = new bool[list.Length];
            this.stable.Clear();
            this.rise.Clear();
            this.descent.Clear();
            this.coming.Clear();
            this.drop.Clear();

            for (var i = 0; i < this.ranking.Count; i++)
            {
                var info = this.ranking[i];
                // The search runs from the end of the list, so if a key occurs twice, its last
                // occurrence is the one matched.
                var j = list.Length - 1;
                for (; j >= 0; j--)
                {
                    if (list[j].Key == info.Key)
                    {
                        found[j] = true;
                        break;
                    }
                }
                if (j < 0)
                {
                    this.drop.Add(info);
                    movedCount++;
                }
                else
                {
                    // A smaller index means a higher position. For example, from [A,B,C] to
                    // [B,A,D]: B rises, A descends, C drops and D is coming, which returns 4.
                    // Stable articles are not counted.
                    if (j < i)
                    {
                        // Rise, descent, stable and drop lists hold the previous ArticleInfo with
                        // its old count, while coming holds the new entry.
                        this.rise.Add(info);
                        movedCount++;
                    }
                    else if (j > i)
                    {
                        this.descent.Add(info);
                        movedCount++;
                    }
                    else
                    {
                        this.stable.Add(info);
                    }
                }
            }

            for (var i = 0; i < list.Length; i++)
            {
                if (!found[i])
                {
                    this.coming.Add(list[i]);
                    movedCount++;
                }
            }

            // On the first call the ranking is empty, so every entry in the list counts as coming.
            this.ranking.Clear();
            this.ranking.AddRange(list);
            return movedCount;
        }
    }
}
