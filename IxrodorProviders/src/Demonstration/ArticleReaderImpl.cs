/*
 * Fabricates a demo comment stream. The constructor starts a background thread that, until the
 * reader is disposed, waits about one second, builds a Comment from a canned body, and appends it
 * to a shared list. GetNewCommentsImpl passes that list to Utility.FlushLocked and hands the
 * result to the caller's handler as one archive. The producer thread and the caller only meet at
 * `queue`, which the producer touches only inside `lock (queue)`. DisposeImpl relies on the loop
 * checking `Disposed` once per iteration, so the thread stops within roughly one sleep interval.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using Ixrodor;

namespace Ixrodor.Providers.Demonstration
{
	class ArticleReaderImpl : ArticleReaderBase
	{
		/// <summary>
		/// Background producer thread, created and started in the constructor and joined in
		/// DisposeImpl.
		/// </summary>
		readonly Thread thread;

		/// <summary>
		/// Comments produced but not yet delivered. The producer adds to it only while holding its
		/// own lock, and GetNewCommentsImpl passes it to Utility.FlushLocked.
		/// </summary>
		private readonly List<Comment> queue = new List<Comment>();

		/// <summary>
		/// Picks one of ten canned bodies from the current UTC millisecond modulo 10. For example,
		/// millisecond 347 gives 7, and millisecond 120 gives 0, so the choice changes with the
		/// time of each call.
		/// </summary>
		private static string selectBody()
		{
			// クライアントの体験初期化のため。試験用だから相対時間つけるとかは省略
			switch (DateTime.UtcNow.Millisecond % 10)
			{
				case 0: return "ｷﾀ━━━━━━(ﾟ∀ﾟ)━━━━━━ !!!!!";
				case 1: return "いい最終回だった";
				case 2: return "ｗｋｔｋ";
				case 3: return "Nicortは２ちゃんねる（その他）での実況スレのレスを透過ウインドウ上にニコニコ動画のコメントのように流すことができるソフトです。";
				case 4: return "ｷﾀ━━━ヽ( ﾟ∀ﾟ)人(ﾟ∀ﾟ )ﾒ( ﾟ∀ﾟ)人(ﾟ∀ﾟ )ﾒ( ﾟ∀ﾟ)人(ﾟ∀ﾟ )ﾉ━━━!!!!";
				case 5: return "オブジェクト指向って関数とかサブルーチンと何が違うの？";
				case 6: return "(・∀・)ﾁｬｯﾁｬｯﾁｬｯﾁｬｯ♪";
				case 7: return "ゴジラキタ━━━━━━（゜∀゜）━━━━━━ !!!!! ";
				// This body starts with CRLF, so the constructor's split on CRLF yields an empty
				// first line, followed by one line per row of the art.
				case 8:
					return "\r\n" +
						"┏━━━━━━━━━━━━━━━━━━━━━━━━━┓\r\n" +
						"┃\u3000\u3000 ┌───────────────┐ \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 ┃\r\n" +
						"┃\u3000\u3000 │ .右のAAのｽﾞﾚない環境が標準モナ.｜ \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 ┃\r\n" +
						"┃\u3000\u3000 └──y────────────‐┘ \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 ┃\r\n" +
						"┃\u3000 ∧＿∧\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000| \u3000 \u3000\u2002|＼|／\u3000|\u3000\u3000\u3000\u3000\u3000｜\u2002\u3000\u3000｜ \u3000 ┃\r\n" +
						"┃\u3000（\u3000´∀｀）\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000 |\u2009∧\u2009∧\u2009\u2009|/⌒ヽ、| ∧＿∧\u2002| ∧∧ |\u3000\u3000 ┃\r\n" +
						"┃\u3000（\u3000\u3000 \u3000 つ\u3000\u3000\u3000 \u3000 \u3000 \u3000 |(,,ﾟДﾟ)||,,ﾟ Θﾟ）|（； ´Д｀）|(=ﾟωﾟ)|\u3000\u3000 ┃\r\n" +
						"┗━━━━━━━━━━━━━━━━━━━━━━━━━┛\r\n" +
						"\u3000\u3000\u3000|\u3000 |\u3000\u3000\u3000\u3000 \u3000\u3000 \u3000\u3000\u3000\u3000\u3000\u3000\u3000ｺｿｯ|\u3000 |\r\n" +
						"\u3000\u3000\u3000|\u3000 |∧_∧\u3000ｼﾞｰ\u3000\u3000\u3000\u3000 \u3000\u3000 ∧_/.|\u3000 | \u3000＿＿\r\n" +
						"\u3000\u3000\u3000|＿|´◛ω◛`) \u3000\u3000\u3000 \u3000\u3000\u3000\u3000.(´◛ω|＿| .[lШШl]\r\n" +
						"\u3000\u3000\u3000|\u3000 | ｏ【◎】\u3000\u3000 \u3000\u3000 \u3000\u3000 \u3000\u3000(\u3000 o|\u3000 | (´◛ω◛｀) ｼﾞｰ\r\n" +
						"\u3000\u3000\u3000|￣|―ｕ'\u3000 \u3000\u3000 \u3000\u3000 \u3000 \u3000\u3000\u3000 ｀ｕ. |￣|｜| | | | |\r\n" +
						"\u3000\u3000\u3000\"\"\"\"\"\"\"\"\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\"\"\"\"\"\"\"\"\"\"\"\"\"\"\"\"\r\n" +
						"\u3000 \u3000 \u3000 \u3000\u3000┏━┯━━━━━━━━━━━━━━━━━━━━━━━┓\r\n" +
						"\u3000\u3000┏━━┻━┥\u3000\u3000\u3000\u3000\u3000\u3000\u3000_,,..\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000 \u3000 \u3000┃\r\n" +
						"\u3000\u3000┠────┤\u3000⊂⊃\u3000\u3000／,' 3~~＼ ⊂.⊃ \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 \u3000 \u3000\u3000\u3000┃\r\n" +
						"\u3000\u3000┗━━┳━┥..............,,,,傘傘傘::::::::傘傘傘............. \u3000 \u3000 \u3000 おてもと \u3000 \u3000 \u3000┃\r\n" +
						"\u3000 \u3000 \u3000 \u3000\u3000┗━┷━━━━━━━━━━━━━━━━━━━━━━━┛\r\n" +
						"\u3000 \u3000 \u3000 \u3000\u3000┏━┯━━━━━━━━━━━━━━━━━━━━━━━┓\r\n" +
						"\u3000\u3000┏━━┻━┥\u3000\u3000\u3000\u3000\u3000\u3000(⌒-⌒) \u3000\u3000\u3000\u3000\u3000お食事処\u3000仔熊庵\u3000\u3000\u3000 \u3000 \u3000 ┃\r\n" +
						"\u3000\u3000┠────┤\u3000⊂⊃\u3000\u3000(･(ｪ)･\u3000)\u3000⊂⊃\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000 \u3000 \u3000\u3000 \u3000 ┃\r\n" +
						"\u3000\u3000┗━━┳━┥..............,,,,傘傘傘::::::::傘傘傘............. \u3000 \u3000 \u3000 おてもと \u3000 \u3000 \u3000┃\r\n" +
						"\u3000 \u3000 \u3000 \u3000\u3000┗━┷━━━━━━━━━━━━━━━━━━━━━━━┛";
				case 9: return "地方で東京並に電車走らせる環境作るのっていくらぐらい初期投資必要なの？2兆円ぐらい？";
				default: return "";
			}
		}

		public ArticleReaderImpl()
		{
			// `number` is local to the thread and pre-incremented, so comments are numbered 1, 2,
			// 3 and so on, in production order.
			this.thread = new Thread(delegate() {
				int number = 0;
				// `Disposed` is checked only once per iteration, after a full loop body, so the
				// thread can run for up to one more 1001 ms sleep after disposal begins.
				while (!Disposed) {
					// 次の雛形まで1秒程度待つ。
					Thread.Sleep(1001);

					// ボディ部を選ぶ。項目は決め打ち。（選び方が理不尽でごめんなさい。表示時間の都合上。）
					var body = selectBody().Split(CRLF, StringSplitOptions.None);
					// とりあえず日付を生成する。欄名を変更してたりすると失敗するはず。体験用。
					var now = DateTime.UtcNow;
					// The data fields hold just one entry, the creation time as a string, taken
					// from the same `now` that stamps the comment.
					var data = new string[] { now.ToString() };

					// これで、コメントが完成。
					var comment = new Comment(++number, now, body, data, CommentType.Written, null);

					// 取得待ちのキューに追加。
					lock (queue)
						queue.Add(comment);
				}
			});
			// The thread starts during construction, so comments accumulate even before anyone
			// calls GetNewCommentsImpl.
			thread.Start();
		}
		/// <summary>
		/// Bodies are split on CRLF, which the multi-line body uses.
		/// </summary>
		static private readonly string[] CRLF = {"\r\n"};

		/// <summary>
		/// Waits at most 2000 ms, which is longer than one 1001 ms sleep. The method returns
		/// whether or not the thread has ended.
		/// </summary>
		protected override void DisposeImpl()
		{
			// とりあえず動いてないとみなす。
			thread.Join(2000);
		}

		/// <summary>
		/// This reader has no way to rewind its stream, so any reset request throws.
		/// </summary>
		public override void Reset()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Runs synchronously on the caller's thread and always reports success to the handler with
		/// a null error.
		/// </summary>
		public override void GetNewCommentsImpl<T>(CommentArchiveHandler<T> handler, T state)
		{
			// 手間だけどちゃんと作る。
			var archive = new CommentArchive();
			// Server, response and request times are all set to the same instant, because no
			// network exchange takes place.
			archive.ServerTime = archive.ResponseTime = archive.RequestTime = DateTime.UtcNow;
			// Comments arrive in the order the producer appended them, because the producer only
			// appends under the same lock.
			archive.AddRange(Utility.FlushLocked(queue));
			handler.Invoke(archive, null, state);
		}
	}
}
