/*
 * XmlSerializer mapping for one chat packet from the comment server: its attributes become fields,
 * date is read as Unix seconds, and the element text becomes Body.
 */
using System.Xml.Serialization;

namespace Ixrodor.Providers.NicoVideo.DataModel {
	[XmlType("chat")]
	public class Chat {
		[XmlAttribute("thread")]
		public string Thread;

		[XmlAttribute("no")]
		public int No;

		[XmlAttribute("vpos")]
		public int VPos;

		[XmlAttribute("date")]
		public int Date;

		[XmlAttribute("mail")]
		public string Mail;

		[XmlAttribute("user_id")]
		public string UserId;
		
		[XmlAttribute("anonymity")]
		public string Anonymity;

		[XmlText]
		public string Body;
	}
}
