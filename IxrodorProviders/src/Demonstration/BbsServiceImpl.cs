/*
 * Serves the demo domain without any network access. URLs with one path segment map to a fixed
 * board descriptor, and URLs with two map to a fixed board and a fixed article. Readers are new
 * demo ArticleReaderImpl instances, the article menu lists exactly one thread, and every comment
 * is typed Written. Loading from a stream and posting both throw NotSupportedException.
 */
using System;
using System.IO;
using Ixrodor;
using System.ComponentModel.Composition;

namespace Ixrodor.Providers.Demonstration
{
	[Export(typeof(Service))]
	class BbsServiceImpl : Service
	{
		public override string Domain { get { return "demo.commentview.example"; } }
		readonly BoardDesc myBoardDesc = BoardDesc.Create(new BoardKey("demo.commentview.example", "demo1"), "localhost", "demo1");
		readonly ArticleDesc myArticleDesc = ArticleDesc.Create(new ArticleKey("demo.commentview.example", "demo1", "1"), "localhost", "demo1", "1");

		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc)
		{
			// Worked cases: "/demo1/" trims to "demo1", giving 1 term, so board only. "/demo1/1/"
			// gives 2 terms, so board and article. "/" trims to "", which still splits into 1
			// empty term, so board only. Three or more segments fall through to false.
			string[] terms = location.AbsolutePath.Trim('/').Split('/');
			switch (terms.Length) {
				case 1:
					bdesc = myBoardDesc;
					adesc = null;
					return true;
				case 2:
					bdesc = myBoardDesc;
					adesc = myArticleDesc;
					return true;
			}
			bdesc = null;
			adesc = null;
			return false;
		}
		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc, bool realtime)
		{
			// `desc` and `realtime` are ignored. Each call returns a new reader, which starts its
			// own producer thread.
			return new ArticleReaderImpl();
		}
		protected override ArticleReader CreateArticleReaderImpl(Stream stream)
		{
			throw new NotSupportedException();
		}

		protected override void CreateArticleMenuImpl(BoardDesc desc, ArticleMenuHandlerRaw handler)
		{
			// The menu always contains this single article, whatever board is passed in.
			handler(new[]{new ArticleInfo(this, myArticleDesc, "デモスレ", 0, null)}, null, null);
		}

		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data)
		{
			return CommentType.Written;
		}

		protected override CommentContents ExtractCommectContentsImpl(ArticleKey articleKey, Comment comment)
		{
			// Only the comment and its time are filled in. The other three parts are null.
			return new CommentContents(comment, null, null, null, comment.Time);
		}

		protected sealed override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body)
		{
			throw new NotSupportedException();
		}

	}
}
