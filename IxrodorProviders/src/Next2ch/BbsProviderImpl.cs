/*
 * Reuses the Nichannel HTML menu provider for another site. It overrides only the menu URL, the
 * labels, and the two text markers the base class uses to bound the menu table.
 */
using System.ComponentModel.Composition;
using Ixrodor.Net;

namespace Ixrodor.Providers.Next2ch {
	[Export(typeof(Provider))]
	class BbsProviderImpl : Nichannel.BbsProviderImpl {
		protected override string BbsTableUrl {
			get { return "http://next2ch.net/bbsmenu.html"; }
		}

		public override string ToString() {
			return "next2ch.net";
		}

		public override string Title {
			get { return "Next2ch"; }
		}

		protected override string TableStartingText {
			get { return "<BODY>"; }
		}

		protected override string TableClosingText {
			get { return "mailto:"; }
		}

	}
}
