/*
 * Board for the main provider. Its subject.txt URL is resolved once, against the board's web
 * address, at construction, and its threads are Nichannel ArticleExt instances.
 */
using System;
using System.Web;

namespace Ixrodor.Providers.BBS.Nichannel
{
	class BoardExt : BoardImpl
	{
		private readonly Uri subjectUrl;

		public BoardExt(BoardInfo info)
			: base(info)
		{
			// common relative url computation
			this.subjectUrl = GetRelativeUrl("subject.txt");
		}

		#region from BoardImpl impl
		public override Uri SubjectUrl { get { return this.subjectUrl; } }
		#endregion

		protected override Article CreateArticle(ArticleDesc desc)
		{
			return new ArticleExt(this, desc);
		}
	}
}
