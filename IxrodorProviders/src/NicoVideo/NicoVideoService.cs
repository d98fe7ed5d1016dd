/*
 * Handles nicovideo.jp live commentary. It maps URLs to boards and time-named articles, offers one
 * article per board, and reads comments through NicoVideoReader. Reads run one at a time at a
 * fixed two-second interval. Posting returns no session, and reading from a stream throws.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.IO;
using System.Net.Sockets;
using System.Xml.Serialization;
using Ixrodor.Providers.NicoVideo.DataModel;

namespace Ixrodor.Providers.NicoVideo {
	/// <summary>
	/// ニコニコ実況サービスの実装です。
	/// </summary>
	[Export(typeof(Service))]
	public sealed class NicoVideoService : Service {

		public override string Domain {
			get { return "nicovideo.jp"; }
		}

		public override int CommentCountLimit {
			get { return Int32.MaxValue; }
		}

		public override bool NeedScheduling {
			get { return false; }
		}

		public override int MaximumReadParallelism {
			get { return 1; }
		}

		public override TimeSpan MinimumReadInterval {
			get { return TimeSpan.FromSeconds(2); }
		}

		public override TimeSpan MaximumReadInterval {
			get { return TimeSpan.FromSeconds(2); }
		}


		

		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc) {
			// Article names are "nv-" plus whole seconds since the Unix epoch, e.g. nv-1000 at
			// 1000 seconds, so each parse makes a fresh name.
			var time = "nv-" + (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;

			// Empty segments are dropped, so "/jk/jk1" and "/jk/jk1/" both give two components.
			// The first component is never checked.
			var components = location.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			switch (components.Length) {
				// Two components name a board only, with no article.
				case 2: {
						var boardName = components[1];
						bdesc = BoardDesc.Create(new BoardKey(this, boardName), Domain, boardName);
						adesc = null;
						return true;
					}

				case 3: {
						// A third segment is kept after '?', e.g. "/jk/jk1/abc" at 1000 seconds
						// gives the article name nv-1000?abc.
						time = time + "?" + components[2];
						var boardName = components[1];
						bdesc = BoardDesc.Create(new BoardKey(this, boardName), Domain, boardName);
						adesc = ArticleDesc.Create(ArticleKey.Parse(bdesc.Value.Key.PermanentUrl + "/" + time), Domain, bdesc.Value.Name, time);
						return true;
					}
			}

			// Any other segment count is not a URL this service parses.
			bdesc = null;
			adesc = null;
			return false;
		}

		
		protected override void CreateArticleMenuImpl(BoardDesc desc, ArticleMenuHandlerRaw handler) {
			// The menu holds exactly one article, named by the current time as in ParseUrlImpl,
			// with a count of -1.
			var time = "nv-" + (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
			var adesc = ArticleDesc.Create(ArticleKey.Parse(desc.Key.PermanentUrl + "/" + time), Domain, desc.Name, time);
			handler(new[] { new ArticleInfo(this, adesc, "実況スレッド", -1, null) }, DateTime.UtcNow, null);
		}


		/// <summary>
		/// The realtime flag is unused; each call makes a new reader, which starts its own network
		/// thread.
		/// </summary>
		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc, bool realtime) {
			return new NicoVideoReader(desc);
		}

		protected override ArticleReader CreateArticleReaderImpl(Stream stream) {
			throw new NotSupportedException();
		}

		protected override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body) {
			return null;
		}

		/// <summary>
		/// Every comment is treated as written, whatever its contents.
		/// </summary>
		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data) {
			return CommentType.Written;
		}

		protected override CommentContents ExtractCommectContentsImpl(ArticleKey articleKey, Comment comment) {
			// Data[0] and Data[1] are the user id and mail that NicoVideoReader stores for each
			// comment, in that order.
			return new CommentContents(comment, comment.Data[0], comment.Data[1], null, comment.Time);
		}
	}
}
