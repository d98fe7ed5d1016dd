/*
 * Exports a Nichannel-style service for 2ch.sc that accepts any host ending in ".2ch.sc" and drops
 * the site's fixed notice entry from board menus.
 */
using System;
using System.ComponentModel.Composition;
using Ixrodor.Net;

namespace Ixrodor.Providers.NichannelSc {
	[Export(typeof(Service))]
	class BbsServiceImpl : Nichannel.BbsServiceImpl {

		private static readonly string[] HOSTS = new string[]{".2ch.sc"};

		public override string Domain {
			get { return "2ch.sc"; }
		}

		public override string[] Hosts {
			get { return HOSTS; }
		}

		public override int CommentCountLimit {
			get { return 1000; }
		}

		/// <summary>
		/// Keeps the base filtering and also rejects an article whose title exactly equals this
		/// notice title, compared ordinally.
		/// </summary>
		protected override bool IsProperArticleOfMenu(ArticleInfo ai) {
			return base.IsProperArticleOfMenu(ai) && !String.Equals(ai.Title, "★★★ ２ちゃんねる(sc)のご案内 ★★★", StringComparison.Ordinal);
		}

	}
}
