/*
 * Exports a service that inherits all Nichannel service behaviour and changes only the domain and
 * the comment count limit.
 */
using System.ComponentModel.Composition;

namespace Ixrodor.Providers.Blogban
{
	[Export(typeof(Service))]
	class BbsServiceImpl : Ixrodor.Providers.Nichannel.BbsServiceImpl
	{
		public override string Domain
		{
			get { return "blogban.net"; }
		}

		public override int CommentCountLimit
		{
			get { return 1000; }
		}
	}
}
