/*
 * Reads new lines of a thread's data feed and turns them into comments for an ArticleImpl.
 * Subclasses supply the HTTP fetch (RetrieveData), the per-line parsing (ParseComment) and the
 * reset of their own fetch state. GetNewComments ties these together and numbers comments with a
 * running counter that Reset sets back to zero. Each fetch also passes the response Date header to
 * the article as a clock offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Ixrodor.Providers.BBS
{
	abstract class ArticleReaderImpl : ArticleReader
	{
		protected readonly ArticleImpl  article;
		private readonly Encoding    encoding;

		/// <summary>
		/// Count of lines parsed so far, so the next comment is numbered readCount + 1. For
		/// example, after 10 lines the next comment is number 11.
		/// </summary>
		private int readCount;

		public ArticleReaderImpl(ArticleImpl article, Encoding encoding)
		{
			this.article = article;
			this.encoding = encoding;
		}

		public override Article Article
		{
			get { return this.article; }
		}
		public Encoding Encoding
		{
			get { return encoding; }
		}

		protected abstract HttpWebResponse RetrieveData();
		protected abstract void            ResetReaderStatus();

		#region from ArticleReader impl
		public sealed override void Reset()
		{
			readCount = 0;
			ResetReaderStatus();
		}

		/// <summary>
		/// A null response yields an empty array. Reading stops at the first empty line, at the end
		/// of the stream, or at an over-1000 comment, which is not returned. Results go to the
		/// article before they are returned. A timeout WebException is rethrown as
		/// TimeoutException, and the response is closed on every path after the null check.
		/// </summary>
		public override Comment[] GetNewComments()
		{
			var response = RetrieveData();
			if (response == null)
				return new Comment[0];
			// comments が無いときはこれで can continue

			try
			{
				DateTime date;
				if (response.Headers[HttpResponseHeader.Date] != null)
				{
					date = DateTime.Parse(response.Headers[HttpResponseHeader.Date]);
					// Local now minus the server's time; the article keeps the smallest value
					// seen.
					article.UpdateServerToLocalTimeInterval(DateTime.Now - date);
				}

				var responseStream = response.GetResponseStream();
				var result = new List<Comment>();

				var reader = new StreamReader(responseStream, this.encoding);
				string entry;
				while (!string.IsNullOrEmpty(entry = reader.ReadLine()))
				{
					var count = Interlocked.Increment(ref readCount);
					var comment = ParseComment(count, entry);
					if (comment.IsOver1000)
					{
						article.over1000 = true;
						break;
					}
					result.Add(comment);
				}

				article.ReceiveComments(result);
				return result.ToArray();
			}
			catch (WebException e)
			{
				var status = e.Status;
				if (status == WebExceptionStatus.Timeout)
				{
					Console.WriteLine("Timeout: [{0}] {1}", article.Key.Number, article.Title);
					throw new TimeoutException("通信がタイムアウトしました", e);
				}

				Console.WriteLine("[HTTP] {0}: {1} {2}", e.Status, (int)response.StatusCode, response.StatusDescription);
				throw;
			}
			finally
			{
				response.Close();
			}
		}
		#endregion

		protected abstract Comment           ParseComment(int number, string line);
	}
}
