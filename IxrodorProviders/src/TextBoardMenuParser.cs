/*
 * Turns a tab-separated menu into boards, stopping at the first empty line or end of text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrodor.Net;
using System.IO;

namespace Ixrodor.Providers {
  public class TextBoardMenuParser {
    public BoardInfo[] Parse(string text) {

      var members = new List<BoardInfo>();

      var sr = new StringReader(text);

      string categoryName = "不明"; // default

      // Every row is split on tabs. A row with a non-empty first column sets the category for the
      // rows that follow.
      for (string line; !string.IsNullOrEmpty(line = sr.ReadLine()) ;) {
        string[] seg = line.Split(new char[] { '\t' });
        if (seg[0].Length > 0) {
          categoryName = seg[0];
        } else if (seg.Length > 3) {
          string url = string.Format("http://{0}/{1}", seg[1], seg[2]);
          BoardDesc? bdesc;
          ArticleDesc? adesc;
          var serv = Service.ParseUrl(url, out bdesc, out adesc);
          if (serv != null) {
            members.Add(new BoardInfo(serv, bdesc.Value, seg[3], categoryName));
          }
        }
      }

      return members.ToArray();

    }

  }
}
