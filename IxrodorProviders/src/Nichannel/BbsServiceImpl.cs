/*
 * Base service for 2ch-style boards: it splits a URL path into board and thread names, builds
 * board and article descriptors from them, and chooses how a thread's contents are fetched.
 * ParseNichannelUrl is shared by ParseUrlImpl, GetWebPageUrlImpl and CreateArticleReaderImpl, so
 * the path shapes it accepts decide what all three accept. The reader depends first on
 * MoritapoUtil authorization and then on the host suffix, and thread and menu text are decoded as
 * Shift_JIS.
 */
using System;
using System.Text;

namespace Ixrodor.Providers.Nichannel
{
    abstract class BbsServiceImpl : BbsService
    {
        /// <summary>
        /// 1スレあたりのコメント数の上限
        /// </summary>
        public override int CommentCountLimit
        {
            get { return 1000; }
        }

        /// <summary>
        /// 2ch.netから取得したDATファイルの文字コード
        /// </summary>
        public override Encoding Encoding
        {
            get { return Encoding.GetEncoding("Shift_JIS"); }
        }

        public override Encoding MenuEncoding
        {
            get { return Encoding.GetEncoding("Shift_JIS"); }
        }

        /// <summary>
        /// 指定URLが有効かどうかを調べ、2chのbbsに対するlocationを示すBoardDesc、locationが属する
        /// ArticleDescを構築する
        /// </summary>
        /// <param name="location">調べるURL</param>
        /// <param name="bdesc">bbsに対するlocationを示すBoardDesc</param>
        /// <param name="adesc">locationが属するArticleDesc</param>
        /// <returns>指定URLが有効なら真</returns>
        protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc)
        {
            string host;
            string board;
            string article;
            ParseNichannelUrl(location, out host, out board, out article);
            // Host and board are null only together, when ParseNichannelUrl rejected the path
            // shape, so this branch means the URL is not a 2ch URL.
            if (host == null || board == null)
            {
                bdesc = null;
                adesc = null;
                return false;
            }
            else
            {
                // The descriptors keep the original location as given, not a rebuilt canonical
                // URL.
                bdesc = new BoardDesc(new BoardKey(this, board), location);
                if (article == null)
                    adesc = null;
                else
                    adesc = new ArticleDesc(new ArticleKey(this, board, article), location);
                return true;
            }
        }

        /// <summary>
        /// 2chのURLを解析する。
        /// </summary>
        /// <param name="location">2chのURL</param>
        /// <param name="host">webホスト</param>
        /// <param name="boardName">板名</param>
        /// <param name="articleName">スレ名</param>
        protected static bool ParseNichannelUrl(Uri location, out string host, out string boardName, out string articleName)
        {
            // Examples after trimming slashes: /news/ gives one segment (board only), /news/123
            // gives two, /test/read.cgi/news/123/ gives four and /test/read.cgi/news/123/l50 gives
            // five, all with board news and thread 123; three or six or more segments are
            // rejected.
            var segments = location.AbsolutePath.Trim('/').Split('/');
            switch (segments.Length)
            {
                case 1:
                    boardName = segments[0];
                    articleName = null;
                    break;

                case 2:
                    boardName = segments[0];
                    articleName = segments[1];
                    break;

                case 4:
                case 5:
                    boardName = segments[2];
                    articleName = segments[3];
                    break;

                default:
                    host = null;
                    boardName = null;
                    articleName = null;
                    return false;
            }

            // GetRunningHost returns the host unchanged, so every URL built later uses the input
            // URL's host.
            host = GetRunningHost(location.Host, boardName);

            return true;
        }
        
        /// <summary>
        /// この記事の2chでの表示用URLを返す
        /// </summary>
        /// <param name="adesc">記事</param>
        /// <returns>この記事の2chでの表示用URL。2ch形式ではない場合はnull</returns>
        protected override Uri GetWebPageUrlImpl(ArticleDesc adesc)
        {
            string host, board, thread;
            if (ParseNichannelUrl(adesc.WebEntityUrl, out host, out board, out thread))
            {
                return new Uri(string.Format("http://{0}/test/read.cgi/{1}/{2}/", host, board, thread));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 指定ホスト、板の現在のホストを返す
        /// </summary>
        static string GetRunningHost(string host, string board)
        {
            // The board argument is not used here.
            return host;
        }

        

        #region ArticleReader

        protected override string GetUserFriendlyArticleTitle(string title)
        {
            return NichannelUtil.GetUserFriendlyTitle(title);
        }

        protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc, bool realtime)
        {
            string host;
            string board;
            string thread;
            // Callers must pass an article whose URL has an accepted path shape; otherwise the URL
            // text becomes the exception message.
            if (ParseNichannelUrl(desc.WebEntityUrl, out host, out board, out thread) == false)
                throw new ArgumentException(desc.WebEntityUrl.ToString());
            string uri;
            string agent = null;
            var gzip = false;
            // Authorization takes priority over the host check, so an authorized session uses
            // offlaw.cgi with gzip even on .2ch.net hosts.
            if (MoritapoUtil.AuthorizedForReading)
            {
                // The session id goes into the query string, so it is URL-encoded first.
                var sid = System.Web.HttpUtility.UrlEncode(MoritapoUtil.DefaultSessionId);
                uri = string.Format("http://{0}/test/offlaw.cgi/{1}/{2}/?raw=0.0&sid={3}", host, board, thread, sid);
                agent = MoritapoUtil.DefaultUserAgent;
                gzip = true;
            }
            else if (host.EndsWith(".2ch.net", StringComparison.InvariantCultureIgnoreCase))
            {
				uri = string.Format("http://{0}/test/read.cgi/{1}/{2}/", host, board, thread);
				agent = "Mozilla/5.0 (Windows NT 6.3; WOW64; rv:37.0) Gecko/20100101 Firefox/37.000";

				// Returns early with a different reader type that takes no gzip flag, fetching the
				// HTML read.cgi page instead of a raw dat file.
				return new ArticleReaderImpl2(new Uri(uri), Encoding, agent);
            }
            else
            {
                uri = string.Format("http://{0}/{1}/dat/{2}.dat", host, board, thread);
                // If the program version is null, the agent ends in "Ixrodor/)".
                agent = "Monazilla/1.00 (Ixrodor/" + AppVersion.ProgramVersion?.ToString() + ")";
            }
            return new ArticleReaderImpl(new Uri(uri), Encoding, gzip, agent);
        }

        protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data)
        {
            // Only the first three entries of data are read, so data must hold at least three;
            // body is not used.
            return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], false);
        }

        protected override CommentContents ExtractCommectContentsImpl(ArticleKey articleKey, Comment comment)
        {
            // The article key is not used; the result depends only on the comment.
            return NichannelUtil.ExtractCommentContents(comment, true);
        }

        #endregion
    }
}
