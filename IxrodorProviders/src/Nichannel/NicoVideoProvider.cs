/*
 * Builds the nicovideo board menu. It posts to the jk channel-list API, deserializes the XML reply
 * into Channels, and turns each channel's Video value into a board through Service.ParseUrl. The
 * handler gets either the board array with a null error, or null with the exception.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Ixrodor.Providers.NicoVideo.DataModel;

namespace Ixrodor.Providers.Nichannel {
	[Export(typeof(Provider))]
	internal class NicoVideoProvider : Provider {
		public override string Title {
			get { return @"nicovideo"; }
		}

		public override string ToString() {
			return "nicovideo.jp";
		}

		protected override void CreateBoardMenuImpl(BoardMenuHandler handler) {
			using (var client = new System.Net.WebClient()) {
				client.Encoding = Encoding.UTF8;
				client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
				client.Headers.Add("User-Agent", "NicoNicoCommentary");
				client.Headers.Add("Host", "jk.nicovideo.jp");

				Channels channels;
				// A failed request or an unreadable answer goes to the handler, as the other
				// providers do.
				try {
					var result = client.UploadString("http://jk.nicovideo.jp/api/v2_app/getchannels", "area_id=0");

					var xml = new XmlSerializer(typeof(Channels));
					// Trailing NUL characters in the reply are trimmed off before the XML parse.
					channels = (Channels)xml.Deserialize(new StringReader(result.TrimEnd('\0')));
				}
				catch (Exception ex) {
					handler(null, ex);
					return;
				}
				var boards = channels
					.Items.Select(ch => {
						BoardDesc? desc;
						ArticleDesc? _ad;
						// Each channel becomes a "/jk/<video>" URL; channels that no service
						// parses into a board give null here and are filtered out below.
						var service = Service.ParseUrl("http://nicovideo.jp/jk/" + ch.Video, out desc, out _ad);
						if (service == null || !desc.HasValue)
							return default(BoardInfo?);
						return new BoardInfo(service, desc.Value, ch.Name, "ニコニコ実況");
					})
					.Where(item => item.HasValue)
					.Select(item => item.Value)
					.ToArray();
				// Any exception the handler throws for the finished list is swallowed here.
				try {
					handler(boards, null);
				}
				catch (Exception) { }
			}
		}
	}
}
