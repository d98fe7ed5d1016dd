/*
 * Exports a Nichannel-style service for the next2ch.net domain, with a comment limit of 1000.
 */
using System.ComponentModel.Composition;
using Ixrodor.Net;

namespace Ixrodor.Providers.Next2ch {
	[Export(typeof(Service))]
	class BbsServiceImpl : Nichannel.BbsServiceImpl {
		public override string Domain {
			get { return "next2ch.net"; }
		}

		public override int CommentCountLimit {
			get { return 1000; }
		}
	}
}
