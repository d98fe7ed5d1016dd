/*
 * Builds the board menu by searching each category in the static table with one request per
 * category, then scraping board links from every result page. Callbacks add to a shared list under
 * a lock and count down a shared counter. The callback that brings the counter to zero calls the
 * handler once with all boards collected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using System.Net;
using Ixrodor.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace Ixrodor.Providers.Shitaraba {
  [Export(typeof(Provider))]
	class BbsProviderImpl : Provider {
    /// <summary>
    /// Maps each category key to its display name. The keys are sent as the search query, and the
    /// callback's state selects the category name for the boards it finds.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryTable = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
    private static readonly Regex reBoard = new Regex(
      @"<a href=""(?<url>http\://jbbs\.shitaraba\.net/\w+/\d+/)""( target=""_blank"")?>(?<title>[^<]+)</a>",
      RegexOptions.ExplicitCapture | RegexOptions.Compiled);

    static BbsProviderImpl() {
      CategoryTable["music"] = "音楽/芸能/芸術/ファッション";
      CategoryTable["game"] = "ゲーム/囲碁/将棋";
      CategoryTable["netgame"] = "ネットゲーム/オンラインゲーム";
      CategoryTable["computer"] = "コンピュータ";
      CategoryTable["internet"] = "インターネット";
      CategoryTable["sports"] = "スポーツ/趣味/健康";
      CategoryTable["otaku"] = "同人/コミケ/二次創作";
      CategoryTable["travel"] = "旅行/地域";
      CategoryTable["school"] = "学校/受験/学生コミュニティ";
      CategoryTable["movie"] = "映画/テレビ/本/サブカル";
      CategoryTable["anime"] = "アニメ/アニメグッズ";
      CategoryTable["comic"] = "マンガ";
      CategoryTable["business"] = "ビジネス/経済";
      CategoryTable["auto"] = "自動車/バイク/乗り物";
      CategoryTable["study"] = "学問/人文/科学";
      CategoryTable["news"] = "ニュース/マスメディア/政治";
      CategoryTable["shop"] = "ショッピング/流通";
      CategoryTable["radio"] = "ラジオ/ネットラジオ";
    }

    public override string Title {
			get { return "したらば掲示板"; }
		}

		public Encoding Encoding{
			get { return Encoding.GetEncoding("euc-jp"); }
		}

		public override string ToString() {
			return "jbbs.shitaraba.net";
		}

    protected override void CreateBoardMenuImpl(BoardMenuHandler handler) {

      // Starts at the category count, 18, so the handler fires only after every query has called
      // back.
      int queryCounter = CategoryTable.Count;
      var boardList = new List<BoardInfo>();
      Exception lasterr = null;
      foreach(string cate in CategoryTable.Keys){
        string url = string.Format("http://rentalbbs.shitaraba.com/jbbs/search/?category={0}&word=", cate);
        NetUtility.QueryUrl(url, delegate(HttpWebResponse response, byte[] result, Exception error, string state) {

          if (result != null && error == null) {
            try {
              string html = Encoding.GetString(result, 0, result.Length);
              foreach (Match m in reBoard.Matches(html)) {
                string murl = m.Groups["url"].Value;
                string mtitle = m.Groups["title"].Value;
                BoardDesc? bd;
                ArticleDesc? ad;
                var serv = Service.ParseUrl(murl, out bd, out ad);
                // Links the service registry cannot map to a board are skipped.
                if (serv == null || bd == null) continue;
                lock(boardList){
                  boardList.Add(new BoardInfo(serv, bd.Value, mtitle, CategoryTable[state]));
                }
              }
            }catch{}
          }

          if (error != null) {
            // Only the last error seen is kept.
            lasterr = error;
          }
          // An atomic decrement ensures exactly one callback reaches zero and reports.
          if(Interlocked.Decrement(ref queryCounter) == 0) {
            Thread.MemoryBarrier();
            // A partial result counts as success. The error is reported only when no board was
            // found at all.
            if (boardList.Count > 0) {
              lasterr = null;
            }
            handler(boardList.ToArray(), lasterr);
          }

        }, cate);
      }

    }

  }
}
