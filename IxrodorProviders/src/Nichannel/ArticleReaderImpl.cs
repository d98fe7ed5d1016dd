/*
 * Reads a dat file through one HttpGrowContent created in the constructor. Retrieval, reset and
 * disposal all delegate to that object, and every retrieval passes -1, so the base class's
 * skipCount is not forwarded.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Text;
using AngleSharp.Dom.Events;
using AngleSharp.Html;
using AngleSharp.Html.Dom;
using Ixrodor.Http;

namespace Ixrodor.Providers.Nichannel
{
	class ArticleReaderImpl : DatArticleReader
	{
		private readonly HttpGrowContent page;
		private readonly Encoding encoding;

		public ArticleReaderImpl(Uri datUrl, Encoding encoding, bool gzip = false, string userAgent = null)
		{
			this.page = new HttpGrowContent(datUrl, 1, gzip, userAgent);
			this.encoding = encoding;
		}
		protected override void DisposeImpl()
		{
			// Disposes the HttpGrowContent that this reader created.
			Utility.DisposeIfNotNull(page);
		}
		protected override Encoding Encoding { get { return encoding; } }
		protected override void ResetReaderStatus()
		{
			page.Reset();
		}
		protected override void RetrieveData<T>(int skipCount, HttpWebResponseHandler<T> handler, T state)
		{
			// `skipCount` is ignored here. Any resumption is left to `page`, which
			// ResetReaderStatus clears.
			page.RetrieveData(-1, handler, state);
		}
	}
}
