/*
 * Fetches comments from a read.cgi URL with one new HTTP request per retrieval, with no state kept
 * between calls. The handler is invoked from the asynchronous callback in one of three forms:
 * response with no error, response with an error, or null with an error. Any exception the handler
 * throws is swallowed.
 */
using System;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading;
using Ixrodor;
using Ixrodor.Http;
using Ixrodor.Net;

namespace Ixrodor.Providers.Nichannel
{
	class ArticleReaderImpl2 : ReadCgiArticleReader
	{
		private readonly Uri readCgiUrl;
		private readonly string userAgent;
		private readonly Encoding encoding;

		public ArticleReaderImpl2(Uri readCgiUrl, Encoding encoding, string userAgent = null)
		{
			this.readCgiUrl = readCgiUrl;
			this.userAgent = userAgent;
			this.encoding = encoding;
		}

		protected override void DisposeImpl()
		{
		}
		protected override Encoding Encoding { get { return encoding; } }
		protected override void ResetReaderStatus()
		{
		}

		protected override void RetrieveData<T>(int skipCount, HttpWebResponseHandler<T> handler, T state)
		{
			// Appends the 1-based starting number and a dash. For example, readCgiUrl ".../1234/"
			// with skipCount 10 gives ".../1234/11-". This only forms a valid path if readCgiUrl
			// ends with a slash.
			var request = NetUtility.CreateDefaultRequest(readCgiUrl.ToString() + (skipCount + 1) + "-", false, true);
			request.Referer = readCgiUrl.ToString();
			request.UserAgent = userAgent;
			request.ReadWriteTimeout = 5000;
			request.Timeout = 5000;
			request.KeepAlive = true;
			// If setting the cache policy throws NotImplementedException, that is ignored and the
			// request goes ahead with its default caching.
			try {
				request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.Reload);
			} catch (NotImplementedException) {
				// nothing todo.
			}
			request.BeginGetResponse(delegate(IAsyncResult ar) {
				try {
					var response = (HttpWebResponse)request.EndGetResponse(ar);
					try {
						// A non-200 status, such as 304, counts as a failure and goes to the catch
						// block below, which reports the response together with the error.
						if (response.StatusCode != HttpStatusCode.OK) {
							throw new WebException("unexpected status", WebExceptionStatus.UnknownError);
						}
						try {
							// On success the response is not closed here, so closing it is left to
							// the handler.
							handler.Invoke(response, null, state);
						} catch (Exception) { }
					} catch (Exception ex) {
						try {
							handler.Invoke(response, ex, state);
						} catch (Exception) { }
						try {
							// Only responses that failed are closed here, after the handler has
							// seen them.
							response.Close();
						} catch {
						}
					}
				} catch (Exception ex) {
					try {
						handler.Invoke(null, ex, state);
					} catch (Exception) { }
				}
			}, state);
		}
	}
}
