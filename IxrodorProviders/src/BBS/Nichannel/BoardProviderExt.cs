/*
 * Provider whose board menu is an HTML page parsed by Parse2chStyleBoardTable and decoded with
 * code page 932. When the 2chbbsmenu app setting is present it replaces both built-in menu URLs;
 * otherwise they are tried in order. Only the span from the first <A HREF=http through the next
 * </font> is scanned.
 */
using System.Configuration;
using System.Linq;
using System.Text;

namespace Ixrodor.Providers.BBS.Nichannel
{
	class BoardProviderExt : BoardProviderImpl
	{
		public override string DomainName { get { return "2ch.net"; } }
		public override string[] BbsTableUrl
		{
			get
			{
				string list = ConfigurationSettings.AppSettings["2chbbsmenu"];
				if (list != null)
				{
					return new string[] { list };
				}
				return new string[] { 
					"http://menu.2ch.net/bbsmenu.html",
					"http://menu-mirror.example/2chmenu.html",
				};
			}
		}
		public override Encoding Encoding { get { return Encoding.GetEncoding(932); } }

		#region from BbsProvider impl
		protected override BoardInfo[]   ParseBoardTableContent(string text)
		{
			return Parse2chStyleBoardTable(text);
		}
		#endregion
		protected override string         TableStartingText { get { return "<A HREF=http"; } }
		protected override string         TableClosingText { get { return "</font>"; } }

		public override Board            GetBoard(BoardInfo info)
		{
			return new BoardExt(info);
		}
	}
}
