/*
 * Article for the main provider. The data URL is dat/ plus the key's string form, relative to the
 * board. The permanent URL is built from a fixed host, the board name and the key number. Posting
 * goes to the board's CGI URL with the thread's read.cgi page as referer, and CreateReader returns
 * an ArticleReaderExt using the board's encoding.
 */
using System;

namespace Ixrodor.Providers.BBS.Nichannel
{
	class ArticleExt : ArticleImpl
	{
		private readonly Uri         permanentUrl;
		private readonly Uri         webEntityUrl;

		#region utility properties
		public override Uri              PermanentUrl { get { return permanentUrl; } }
		public override Uri              WebEntityUrl { get { return webEntityUrl; } }
		public override Uri              DatUri { get { return webEntityUrl; } }
		public override Uri              CgiUri { get { return board.CgiUri; } }
		public override string        RefererUrl
		{
			get { return string.Format("http://{0}/test/read.cgi/{1}/{2}/", WebEntityUrl.Host, board.Name, Key.Number); }
		}
		#endregion

		#region constructor for subclass
		public ArticleExt(BoardImpl board, ArticleDesc desc) :
			base(board, desc)
		{
			this.permanentUrl = new Uri(string.Format("http://2ch.net/{0}/{1}", this.board.Name, this.Key.Number));
			this.webEntityUrl = this.board.GetRelativeUrl("dat/" + Key.ToString());
		}
		#endregion

		public override ArticleReader CreateReader()
		{
			return new ArticleReaderExt(this, board.Encoding);
		}
	}
}
