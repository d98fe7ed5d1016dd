/*
 * Reads a 5ch thread through the client.php endpoint. The constructor splits the read.cgi URL into
 * a host prefix, board and dat number, and rejects URLs that do not match. Each RetrieveData looks
 * up the thread's subdomain in BbsProviderImpl.SubdomainTable, which is filled when the board menu
 * is parsed, so that menu must be loaded first or retrieval reports an error. The request carries
 * a fresh random `rand` value, ignores skipCount, and delivers results through the same three-form
 * handler protocol as the read.cgi reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp.Dom.Events;
using AngleSharp.Html;
using AngleSharp.Html.Dom;
using Ixrodor.Providers.Nichannel;
using System.Text.Json.Nodes;
using AngleSharp.Html.Parser;
using System.Text.Json;
using AngleSharp.Dom;
using Ixrodor.Http;
using AngleSharp.Common;
using Ixrodor.Net;

namespace Ixrodor.Providers.Nichannel
{
	class ArticleReaderImpl3 : ClientPhpArticleReader
	{
		private readonly Uri readCgiUrl;
		private readonly string userAgent;
		private readonly System.Text.Encoding encoding;
		private readonly string host;
		private readonly string board;
		private readonly string dat;

		/// <summary>
		/// read.cgi の URL からホスト、サブドメイン、板、スレッドを取り出す。
		/// </summary>
		static bool ParseReadCgiUrl(Uri readCgiUrl, out string host, out string subdomain, out string board, out string dat)
		{
			// The host regex takes the leading word characters of the host, so "kita.5ch.net"
			// gives "kita".
			var hostMatch = reReadCgiHost.Match(readCgiUrl.Host);
			// The path regex is not anchored. For "/test/read.cgi/news4vip/1498800830/" it gives
			// an empty `sub`, brd "news4vip" and dat "1498800830". An extra segment before /test
			// fills `sub`.
			var pathMatch = reReadCgiPath.Match(readCgiUrl.AbsolutePath);
			if (!hostMatch.Success || !pathMatch.Success) {
				host = null;
				subdomain = null;
				board = null;
				dat = null;
				return false;
			}
			host = hostMatch.Value;
			subdomain = pathMatch.Groups["sub"].Value;
			board = pathMatch.Groups["brd"].Value;
			dat = pathMatch.Groups["dat"].Value;
			return true;
		}
		/// <summary>
		/// メモ。
		/// bbsmenu.html の情報で十分なようなので作成時点の結論としては不要
		/// </summary>
		[Obsolete("bbsmenu.html の情報で十分なようなので作成時点の結論としては不要")]
		public async static Task LoadSubdomainTable(Uri readCgiUrl, string host, string board)
		{
			// Reads the board's thread list as JSON and records each thread's subdomain in the
			// shared table.
			var rq = NetUtility.CreateDefaultRequest("https://itest.5ch.net/subbacks/" + board + ".json", false, true);
			rq.Referer = readCgiUrl.ToString();
			rq.ReadWriteTimeout = 5000;
			rq.Timeout = 5000;
			rq.KeepAlive = true;
			using (var res = await rq.GetResponseAsync()) {
				var json = JsonSerializer.Deserialize<Dictionary<string, JsonNode>>(await new System.IO.StreamReader(res.GetPlainStream(), System.Text.Encoding.UTF8).ReadToEndAsync())["threads"];
				// Only entries that are JSON arrays are used. Index 2 is the subdomain and index 3
				// is the key.
				foreach (var ar in json.AsArray().OfType<JsonArray>()) {
					var ntants = ar[0].GetValue<int>();
					var num = ar[1].GetValue<int>();
					var subid = ar[2].GetValue<string>();
					var key = ar[3].GetValue<string>();
					var htmlSafeTitle = ar[4].GetValue<string>();
					var htmlSafeNtants = ar[5].GetValue<string>();
					var unixTime = ar[6].GetValue<string>();
					BbsProviderImpl.SubdomainTable[key] = subid; // フォールバック用
					var tb = key.Split('/');
					// A key with exactly one slash also registers its first part, so a board-level
					// fallback exists.
					if (tb.Length == 2)
						BbsProviderImpl.SubdomainTable[tb[0]] = subid; // フォールバック用
				}
			}
		}
		/// <summary>
		/// Shared by all instances. Random is not thread-safe, so GenerateRandParameter locks on
		/// it.
		/// </summary>
		private static readonly Random rng = new Random();
		/// <summary>
		/// 62 characters: digits, then lowercase, then uppercase letters.
		/// </summary>
		private const string REQUEST_CHARS = "1234567890abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";


		private static readonly Regex reReadCgiHost = new Regex(@"^\w+", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.ExplicitCapture);
		private static readonly Regex reReadCgiPath = new Regex(@"(/(?<sub>\w+))?/test/read\.cgi/(?<brd>\w+)/(?<dat>\d+)/?", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.ExplicitCapture);

		public ArticleReaderImpl3(Uri readCgiUrl, System.Text.Encoding encoding, string userAgent = null)
		{
			this.readCgiUrl = readCgiUrl;
			this.userAgent = userAgent;
			this.encoding = encoding;
			string subdomain;
			// Only host, board and dat are kept. The subdomain parsed from the path is discarded,
			// because RetrieveData takes it from the table instead.
			if (!ParseReadCgiUrl(readCgiUrl, out host, out subdomain, out board, out dat)) {
				throw new ArgumentException(readCgiUrl.ToString());
			}
		}

		protected override void DisposeImpl()
		{
		}
		protected override Encoding Encoding { get { return encoding; } }
		protected override void ResetReaderStatus()
		{
		}

		/// <summary>
		/// Returns 10 characters, each drawn uniformly from the 62 in REQUEST_CHARS, so the request
		/// URL differs on every call.
		/// </summary>
		private static string GenerateRandParameter()
		{
			var rand = new char[10];
			lock (rng)
				for (var i = 0; i < rand.Length; ++i) {
					rand[i] = REQUEST_CHARS[rng.Next(0, REQUEST_CHARS.Length)];
				}
			return new string(rand);
		}

		protected override void RetrieveData<T>(int skipCount, HttpWebResponseHandler<T> handler, T state)
		{
			// For example, board "news4vip" and dat "1498800830" give key "news4vip/1498800830".
			// The per-thread entry is tried first, then the board entry. Both lookups ignore case.
			var key = $"{board}/{dat}";
			var subdomain = BbsProviderImpl.SubdomainTable.GetOrDefault(key, null) ?? BbsProviderImpl.SubdomainTable.GetOrDefault(board, null);
			// The handler gets an IOException with no response, synchronously and without any
			// request being sent.
			if (subdomain == null) {
				// subdomain を決定する処理に失敗した場合迷ってる時間がないので kindness にせずにエラーにする。
				handler.Invoke(null, new System.IO.IOException("Subdomain can't be determined: " + key), state);
				return;
			}
			var requestUrl = $"https://{host}.5ch.net/public/newapi/client.php?subdomain={subdomain}&board={board}&dat={dat}";
			var request = NetUtility.CreateDefaultRequest(requestUrl + "&rand=" + GenerateRandParameter(), false, true);
			request.Referer = readCgiUrl.ToString();
			request.UserAgent = userAgent;
			request.ReadWriteTimeout = 5000;
			request.Timeout = 5000;
			request.KeepAlive = true;
			try {
				request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.Reload);
			} catch (NotImplementedException) {
				// nothing todo.
			}
			request.BeginGetResponse(delegate(IAsyncResult ar) {
				try {
					var response = (HttpWebResponse)request.EndGetResponse(ar);
					try {
						// A non-200 status is reported together with the response, and the
						// response is then closed. On success the handler receives the open
						// response.
						if (response.StatusCode != HttpStatusCode.OK) {
							throw new WebException("unexpected status", WebExceptionStatus.UnknownError);
						}
						try {
							handler.Invoke(response, null, state);
						} catch (Exception) { }
					} catch (Exception ex) {
						try {
							handler.Invoke(response, ex, state);
						} catch (Exception) { }
						try {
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
