/*
 * Reuses the Nichannel HTML menu provider for super2ch.net, overriding only the menu URL and the
 * display strings.
 */
using System.ComponentModel.Composition;

namespace Ixrodor.Providers.Super2ch {
	[Export(typeof(Provider))]
	class BbsProviderImpl : Nichannel.BbsProviderImpl {

		protected override string BbsTableUrl {
			get { return "http://super2ch.net/bbsmenu.html"; }
		}

		public override string ToString() {
			return "super2ch.net";
		}

		public override string Title {
			get { return "super2ch"; }
		}
	}
}
