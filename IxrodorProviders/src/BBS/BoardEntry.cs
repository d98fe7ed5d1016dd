/*
 * One board record, read by BoardList from the XML attributes title, uri and type.
 */
using System.Xml.Serialization;

namespace Ixrodor.Providers.BBS
{
	[XmlType]
	class BoardEntry
	{
		[XmlAttribute]
		public string title;

		[XmlAttribute]
		public string uri;

		[XmlAttribute]
		public string type;
	}
}
