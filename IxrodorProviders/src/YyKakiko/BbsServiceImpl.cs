/*
 * Exports a service that maps URLs on its host suffixes to board and article keys. It reads
 * threads through the Nichannel article reader and Nichannel comment helpers, with Shift_JIS
 * encoding and no extra options.
 */
using System;
using System.ComponentModel.Composition;

namespace Ixrodor.Providers.YyKakiko
{
	[Export(typeof(Service))]
	class BbsServiceImpl : BbsService
	{
		/// <summary>
		/// These are suffixes with a leading dot, so they cover subdomains of the two hosts.
		/// </summary>
		static readonly string[] HOSTS = new string[] {
			".kakiko.com",
			".60.kg"
		};

		public override string Domain
		{
			get { return "yy.kakiko.com"; }
		}

		public override string[] Hosts
		{
			get { return HOSTS; }
		}

		public override int CommentCountLimit
		{
			get { return 1000; }
		}

		public override System.Text.Encoding Encoding
		{
			get { return System.Text.Encoding.GetEncoding("Shift_JIS"); }
		}

		protected override bool ParseUrlImpl (Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc)
		{
			// Trimming the slashes first removes empty end segments, so "/a/b/c/d/" gives four
			// segments and takes board "c" and article "d". A root path leaves one empty segment.
			string [] segments = location.AbsolutePath.Trim ('/').Split ('/');
			switch (segments.Length) {
			case 1:
				bdesc = new BoardDesc(new BoardKey(this, segments[0]), location);
				adesc = null;
				return true;
			case 4:
			case 5:
				bdesc = new BoardDesc(new BoardKey(this, segments[2]), location);
				adesc = new ArticleDesc(new ArticleKey(this, segments[2], segments[3]), location);
				return true;
			default:
				bdesc = null;
				adesc = null;
				return false;
			}
		}

		protected override ArticleReader CreateArticleReaderImpl (ArticleDesc desc, bool realtime)
		{
			// The dat file URL comes from the article's host, board name and article name.
			var url = new Uri(string.Format(@"http://{0}/{1}/dat/{2}.dat", desc.WebEntityUrl.Host, desc.BoardName, desc.ArticleName));
			return new Ixrodor.Providers.Nichannel.ArticleReaderImpl(url, Encoding, false, null);
		}

		protected override CommentType CheckCommentTypeImpl (int number, string [] body, string [] data)
		{
			// Only the first three data fields are passed, so data needs at least three elements.
			return NichannelUtil.CheckCommentType (number, data [0], data [1], data [2], false);
		}

		protected override CommentContents ExtractCommectContentsImpl (ArticleKey articleKey, Comment comment)
		{
			return NichannelUtil.ExtractCommentContents (comment, false);
		}
	}
}
