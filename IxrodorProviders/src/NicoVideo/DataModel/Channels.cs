/*
 * XmlSerializer mapping for the channel-list reply. The root channels element carries a status
 * attribute and repeated channel elements. Each channel holds id, no, name and video elements, and
 * a nested thread element with id, last_res and force.
 */
using System.Xml.Serialization;

namespace Ixrodor.Providers.NicoVideo.DataModel {
	[XmlRoot("channels")]
	public class Channels {
		[XmlAttribute("status")]
		public string Status;

		[XmlElement("channel")]
		public Channel[] Items = new Channel[0];
	}

	[XmlType]
	public class Channel {
		[XmlElement("id")]
		public string Id;

		[XmlElement("no")]
		public string No;

		[XmlElement("name")]
		public string Name;

		[XmlElement("video")]
		public string Video;

		[XmlElement("thread")]
		public Thread Thread;
	}

	[XmlType]
	public class Thread {
		[XmlElement("id")]
		public string Id;

		[XmlElement("last_res")]
		public string LastRes;

		[XmlElement("force")]
		public string Force;
	}
}
