/*
 * Reuses the Nichannel HTML menu provider for the 2ch.sc site, overriding only the menu URL and
 * the display strings.
 */
using System.ComponentModel.Composition;

namespace Ixrodor.Providers.NichannelSc {
	[Export(typeof(Provider))]
	class BbsProviderImpl : Nichannel.BbsProviderImpl {
		protected override string BbsTableUrl {
			get { return "http://2ch.sc/bbsmenu.html"; }
		}

		public override string Title {
			get { return "２ちゃんねる.SC"; }
		}

		public override string ToString() {
			return "2ch.sc";
		}
	}
}
