/*
 * Replays comment sets held in memory instead of fetching them from a server. RegisterDataSet
 * stores comments with a start time and length under a new integer id and returns a URL ending in
 * that id. ParseUrlImpl maps such a URL to a board named by the id with a single article "0", and
 * CreateArticleReaderImpl finds the set by that board name and starts a DatArticlePlayer.
 * ReleaseDataSet removes the entry; the static dictionary and id counter are shared by all
 * instances. Posting returns no session and stream reading throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;

namespace Ixrodor.Providers
{
    [Export(typeof(Service))]
    public class DatService : Service
    {
        /// <summary>
        /// Id to data set, shared by every instance and by the static methods.
        /// </summary>
        private static readonly Dictionary<int, DatInfo> dict = new Dictionary<int, DatInfo>();
        /// <summary>
        /// Next id, starting at 1 and only ever increased, so a released id is not handed out
        /// again.
        /// </summary>
        private static int seedId = 1;

        public override string Domain { get { return "dat.player.example"; } }

        public override int CommentCountLimit { get { return int.MaxValue; } }

        public override bool NeedScheduling => false;

        /// <summary>
        /// One read at a time at a fixed two-second interval, since the minimum and maximum are
        /// equal.
        /// </summary>
        public override int MaximumReadParallelism { get { return 1; } }

        public override TimeSpan MinimumReadInterval { get { return TimeSpan.FromSeconds(2); } }
        public override TimeSpan MaximumReadInterval { get { return TimeSpan.FromSeconds(2); } }

        private class DatInfo
        {
            public CommentContents[] Comments;
            public DateTime PlayOrigin;
            public TimeSpan PlayLength;
        }

        public static Uri RegisterDataSet(CommentContents[] comments, DateTime arrival, TimeSpan length)
        {
            int id = seedId++;

            var info = new DatInfo();
            info.Comments = comments;
            info.PlayOrigin = arrival;
            info.PlayLength = length;
            dict.Add(id, info);

            // Example: the third registration returns a URL whose path is "/3".
            return new Uri(string.Format("http://dat.player.example/{0}", id));
        }
        public static void ReleaseDataSet(Uri url)
        {
            // The first non-empty path segment is the id; a non-numeric one throws
            // FormatException, and an unknown id is simply not removed.
            int id = int.Parse(url.AbsolutePath.Split(PATH_SEPARATORS, StringSplitOptions.RemoveEmptyEntries)[0]);

            dict.Remove(id);
        }

        public static CommentContents[] GetDataSet(Uri url)
        {
            int id = int.Parse(url.AbsolutePath.Split(PATH_SEPARATORS, StringSplitOptions.RemoveEmptyEntries)[0]);

            // An unknown id throws KeyNotFoundException.
            return dict[id].Comments;
        }

        private static readonly char[] PATH_SEPARATORS = new char[] { '/' };

        protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc)
        {
            // The last path segment is parsed as the id; a non-numeric segment throws
            // FormatException rather than returning false.
            int id = int.Parse(location.AbsolutePath.Split('/').Last());

            // The id is carried as the board name; CreateArticleReaderImpl parses BoardName back
            // to find the data set.
            var brdk = new BoardKey(this, id.ToString());
            var artk = new ArticleKey(brdk, "0");

            bdesc = BoardDesc.Create(brdk, Domain, id.ToString());
            adesc = ArticleDesc.Create(artk, Domain, id.ToString(), "0");

            return true;
        }

        protected override void CreateArticleMenuImpl(BoardDesc desc, ArticleMenuHandlerRaw handler)
        {
            ArticleDesc artdesc = ArticleDesc.Create(new ArticleKey(desc.Key, "0"), Domain, desc.Name, "0");
            // Every board lists exactly one article, "0", with no error passed.
            var list = new ArticleInfo[] { new ArticleInfo(this, artdesc, "再生スレ", 0, null) };
            handler(list, null, null);
        }

        /// <summary>
        /// Volatile so other threads see the most recently created player.
        /// </summary>
        public static volatile DatArticlePlayer LastPlayer = null;
        protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc, bool realtime)
        {
            Article article = GetArticle(desc);
            int id = int.Parse(desc.BoardName);
            DatInfo ent = dict[id];

            // The player is started before it is returned to the caller.
            var player = new DatArticlePlayer(article, ent.Comments, ent.PlayOrigin, ent.PlayLength);
            LastPlayer = player;
            player.Play();

            return player;
        }

        protected override ArticleReader CreateArticleReaderImpl(Stream stream)
        {
            throw new NotSupportedException();
        }

        protected override CommentContents ExtractCommectContentsImpl(ArticleKey articleKey, Comment comment)
        {
            // ありうるのかな？
            if (comment.Data == null)
                return new CommentContents(comment, null, null, null, comment.Time);

            return NichannelUtil.ExtractCommentContents(comment);
        }

        protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data)
        {
            // The first three entries of data are used; a shorter array throws
            // IndexOutOfRangeException.
            return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], false);
        }

        protected override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body)
        {
            return null;
        }
    }
}
