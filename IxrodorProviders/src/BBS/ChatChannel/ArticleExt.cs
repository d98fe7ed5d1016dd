/*
 * Article for the chat-channel provider. Its data URL is dat/ plus the key under the board, and
 * its permanent URL joins a fixed host, the board name and the key. Posts go to the board's CGI
 * URL, with this thread's read.cgi page on the same host as referer. Reading reuses the Nichannel
 * reader with the board's encoding.
 */
using System;

namespace Ixrodor.Providers.BBS.ChatChannel
{
	class ArticleExt : ArticleImpl
	{
		private readonly Uri permanentUrl;
		private readonly Uri webEntityUrl;

		#region utility properties
		public override Uri PermanentUrl { get { return permanentUrl; } }
		public override Uri WebEntityUrl { get { return webEntityUrl; } }
		public override Uri DatUri { get { return webEntityUrl; } }
		public override Uri CgiUri { get { return board.CgiUri; } }
		public override string RefererUrl
		{
			get { return string.Format("http://{0}/test/read.cgi/{1}/{2}/", WebEntityUrl.Host, board.Name, Key.Number); }
		}
		#endregion

		#region constructor for subclass
		public ArticleExt(BoardImpl board, ArticleDesc desc) :
			base(board, desc)
		{
			this.permanentUrl = new Uri("http://cha2.net/" + this.board.Name + "/" + Key);
			this.webEntityUrl = this.board.GetRelativeUrl("dat/" + Key.ToString());
		}
		#endregion

		public override ArticleReader CreateReader()
		{
			return new Nichannel.ArticleReaderExt(this, board.Encoding);
		}
	}
}
