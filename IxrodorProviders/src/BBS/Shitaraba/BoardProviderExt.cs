/*
 * Provider that creates Shitaraba boards and decodes text with EUC-JP. It overrides neither
 * BbsTableUrl nor ParseBoardTableContent, so RetrieveBoardList returns an empty array.
 */
using System.Linq;
using System.Text;

namespace Ixrodor.Providers.BBS.Shitaraba
{
	class BoardProviderExt : BoardProviderImpl
	{
		public override string DomainName { get { return "jbbs.livedoor.jp"; } }
		#region from BbsProvider impl
		public override Encoding Encoding { get { return Encoding.GetEncoding("euc-jp"); } }
		#endregion

		#region from BbsProvider impl
		public override Board            GetBoard(BoardInfo info)
		{
			return new BoardExt(info);
		}
		#endregion
	}
}
