/*
 * Serves threads on any vip2ch.com subdomain in Shift_JIS. It maps URL paths to board and article
 * keys and reads threads as plain dat files through the Nichannel reader.
 */
using System;
using System.ComponentModel.Composition;
using System.Text;
using Ixrodor.Net;

namespace Ixrodor.Providers.Vip2ch {
	[Export(typeof(Service))]
	class BbsServiceImpl : BbsService {

		/// <summary>
		/// A leading dot marks a host suffix, so every subdomain matches.
		/// </summary>
		private static readonly string[] HOSTS = new string[] { ".vip2ch.com" };

		public override string Domain {
			get { return "vip2ch.com"; }
		}

		public override string[] Hosts {
			get { return HOSTS; }
		}

		public override int CommentCountLimit {
			get { return 1000; }
		}

		public override Encoding Encoding {
			get { return Encoding.GetEncoding("Shift_JIS"); }
		}

		/// <summary>
		/// For example, "/news/" (1 segment) or a 2-segment path gives board "news".
		/// "/test/read.cgi/news/123/" gives 4 segments, with board "news" and article "123"; a
		/// fifth segment is accepted and ignored. Any other count is rejected.
		/// </summary>
		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc) {

			string[] segments = location.AbsolutePath.Trim('/').Split('/');
			int segmentCount = segments.Length;

			switch (segmentCount) {
				case 1:
				case 2:
					bdesc = new BoardDesc(new BoardKey(this, segments[0]), location);
					adesc = null;
					return true;

				case 4:
				case 5:
					bdesc = new BoardDesc(new BoardKey(this, segments[2]), location);
					adesc = new ArticleDesc(new ArticleKey(this, segments[2], segments[3]), location);
					return true;
			}

			bdesc = null;
			adesc = null;
			return false;
		}

		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc, bool realtime) {

			// Uses the host from the article's web URL, so each thread is read from the subdomain
			// it was found on.
			var url = string.Format("http://{0}/{1}/dat/{2}.dat", desc.WebEntityUrl.Host, desc.BoardName, desc.ArticleName);

			return new Nichannel.ArticleReaderImpl(new Uri(url), Encoding, false, null);

		}

		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data) {
			// Same field check as the Shitaraba service, but with false as the final flag.
			return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], false);
		}

		protected override CommentContents ExtractCommectContentsImpl(ArticleKey articleKey, Comment comment) {
			return NichannelUtil.ExtractCommentContents(comment, false);
		}

	}
}
