/*
 * Adapts the Nichannel HTML menu provider to open2ch.net: the menu is decoded as UTF-8 and the
 * table ends at the first "mailto:".
 */
using System.ComponentModel.Composition;
using System.Text;

namespace Ixrodor.Providers.Open2ch {
	[Export(typeof(Provider))]
	class BbsProviderImpl : Nichannel.BbsProviderImpl {
		protected override string BbsTableUrl {
			get { return "http://open2ch.net/menu/pc_menu.html"; }
		}

		public override string ToString() {
			return "open2ch.net";
		}

		public override string Title {
			get { return "おーぷん２ちゃんねる"; }
		}

		public override Encoding BbsMenuEncoding {
			get { return Encoding.UTF8; }
		}

		protected override string TableClosingText {
			get { return "mailto:"; }
		}
	}
}
