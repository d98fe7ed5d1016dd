/*
 * Board for the third provider. Its thread list comes from subject.txt beside the board, but
 * creating an article always throws NotSupportedException.
 */
using System;

namespace Ixrodor.Providers.BBS.Shitaraba
{
	class BoardExt : Providers.BBS.BoardImpl
	{
		public BoardExt(BoardInfo info)
			: base(info)
		{
		}

		#region from BoardImpl impl
		public override Uri       SubjectUrl { get { return GetRelativeUrl("subject.txt"); } }
		#endregion

		protected override Article   CreateArticle(ArticleDesc desc)
		{
			throw new NotSupportedException();
		}
	}
}
