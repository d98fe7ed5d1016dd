/*
 * Board for the chat-channel provider. It reads subject.txt next to the board and strips a leading
 * cgi-bin/ from Name, so cgi-bin/abc is reported as abc, including in the article URLs built from
 * Name.
 */
using System;

namespace Ixrodor.Providers.BBS.ChatChannel
{
	class BoardExt : Providers.BBS.BoardImpl
	{
		public BoardExt(BoardInfo info)
			: base(info)
		{
		}

		#region from BoardImpl impl
		public override string    Name
		{
			get
			{
				var pname = base.Name;
				if (pname.StartsWith("cgi-bin/"))
					return pname.Substring("cgi-bin/".Length);
				return pname;
			}
		}
		public override Uri       SubjectUrl { get { return GetRelativeUrl("subject.txt"); } }
		#endregion

		protected override Article   CreateArticle(ArticleDesc desc)
		{
			return new ArticleExt(this, desc);
		}
	}
}
