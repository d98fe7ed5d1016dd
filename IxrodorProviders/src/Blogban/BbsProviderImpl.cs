/*
 * Exports a board-menu provider that inherits all of its behaviour from the Nichannel provider. It
 * changes only the menu page URL, the display names and the two marker strings that the inherited
 * code works with.
 */
using System.ComponentModel.Composition;

namespace Ixrodor.Providers.Blogban
{
	[Export (typeof(Provider))]
	class BbsProviderImpl : Ixrodor.Providers.Nichannel.BbsProviderImpl
	{
		protected override string BbsTableUrl
		{
			get { return @"http://blogban.net/top.html"; }
		}

		public override string ToString()
		{
			return "blogban.net";
		}

		public override string Title
		{
			get { return "blogban"; }
		}

		/// <summary>
		/// The start and end markers are read by the inherited Nichannel code, which is not changed
		/// here.
		/// </summary>
		protected override string TableStartingText
		{
			get { return "<body>"; }
		}

		protected override string TableClosingText
		{
			get { return "href=\"/\""; }
		}
	}
}
