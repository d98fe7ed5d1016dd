/*
 * Exports a Nichannel-style service for open2ch.net that matches any host ending in ".open2ch.net"
 * and keeps the base text encoding.
 */
using System.ComponentModel.Composition;
using System.Text;
using Ixrodor.Net;

namespace Ixrodor.Providers.Open2ch {
	[Export(typeof(Service))]
	class BbsServiceImpl : Nichannel.BbsServiceImpl {

		private static readonly string[] HOSTS = new string[] { ".open2ch.net" };

		public override string Domain {
			get { return "open2ch.net"; }
		}

		public override string[] Hosts {
			get { return HOSTS; }
		}

		public override Encoding Encoding {
			get { return base.Encoding; }
		}

		public override int CommentCountLimit {
			get { return 1000; }
		}

	}
}
