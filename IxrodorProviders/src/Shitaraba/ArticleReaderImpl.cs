/*
 * Reads a thread from the raw-mode CGI in EUC-JP, asking for every line after the ones already
 * held. Each response line starts with its own number and "<>", then the usual dat fields.
 */
using System;
using System.Net;
using System.Text;
using Ixrodor.Net;

namespace Ixrodor.Providers.Shitaraba {
	class ArticleReaderImpl : DatArticleReader {
		private readonly string requestUrl;

		public ArticleReaderImpl(Uri datUrl, Encoding encoding) {
			// Normalizes to exactly one trailing slash so the range suffix can be appended.
			requestUrl = datUrl.AbsoluteUri.TrimEnd('/') + "/";
		}

		protected override void DisposeImpl() {}

		protected override Encoding Encoding {
			get { return Encoding.GetEncoding("euc-jp"); }
		}

		protected override void ResetReaderStatus() {}

		protected override void RetrieveData<T>(int skipCount, HttpWebResponseHandler<T> handler, T state) {

			// Requests lines from skipCount + 1 onward; for example, skipCount 10 gives ".../11-".
			var request = NetUtility.CreateDefaultRequest(requestUrl + (skipCount + 1).ToString() + "-", false, true);
			request.UserAgent = "Monazilla/1.00";
			request.ReadWriteTimeout = 3 * 1000;
			request.Timeout = 5 * 1000;
			request.KeepAlive = true;
			try {
				// Some runtimes do not implement cache policies; the request then goes ahead with
				// the default cache behaviour.
				request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Reload);
			} catch (NotImplementedException) {}

			HttpWebResponse response = null;
			Exception error = null;

			// The handler gets either the response or the exception. Exceptions thrown by the
			// handler are swallowed so they do not escape the async callback.
			request.BeginGetResponse(ar => {
				try {
					response = (HttpWebResponse)request.EndGetResponse(ar);
				} catch (Exception e) {
					error = e;
				}

				try {
					handler(response, error, (T)ar.AsyncState, skipCount + 1, null);
				} catch (Exception) {}
			}, state);

		}

		/// <summary>
		/// For an entry "5&lt;&gt;rest", the comment takes number 5 and "rest" is parsed as a dat
		/// line. Without "&lt;&gt;", no comment is produced.
		/// </summary>
		protected override Comment ParseComment(DateTime responseUtcTime, int number, string entry, bool incremental) {

			var sep = entry.IndexOf("<>");
			if (sep < 0) return null;

			int lineNumber;
			// A leading "<>" or a non-numeric prefix keeps the number supplied by the caller.
			if (sep > 0 && int.TryParse(entry.Substring(0, sep), out lineNumber)) {
				number = lineNumber;
			}

			entry = entry.Substring(sep + 2);

			return NichannelUtil.ParseCommentLine(responseUtcTime, number, entry, CommentType.WebServer, incremental, true);

		}

	}
}
