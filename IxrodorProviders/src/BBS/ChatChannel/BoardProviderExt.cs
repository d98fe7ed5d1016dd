/*
 * Provider that reads its board menu as a tab-separated list through ParseCommonBoardList, decoded
 * with code page 932. GetPermanentUrl takes the second path segment instead of the first, so a web
 * path of /cgi-bin/abc/ gives the segment abc under DomainName.
 */
using System;
using System.Linq;
using System.Text;

namespace Ixrodor.Providers.BBS.ChatChannel
{
	class BoardProviderExt : BoardProviderImpl
	{
		public override string DomainName { get { return "cha2.net"; } }
		public override string[] BbsTableUrl
		{
			get
			{
				return new string[]{
					"http://cha2.jp/browser/2channel.brd",
				};
			}
		}
		public override Encoding Encoding { get { return Encoding.GetEncoding(932); } }

		protected override Uri           GetPermanentUrl(Uri webEntityUrl)
		{
			var comp = webEntityUrl.AbsolutePath.Split('/');
			var permanent = string.Format("http://{0}/{1}", DomainName, comp[2]);
			return BoardInfo.ParsePermanentUrl(permanent);
		}
		#region from BbsProvider impl
		protected override BoardInfo[]   ParseBoardTableContent(string text)
		{
			return ParseCommonBoardList(text);
		}
		#endregion

		public override Board            GetBoard(BoardInfo info)
		{
			return new BoardExt(info);
		}
	}
}
