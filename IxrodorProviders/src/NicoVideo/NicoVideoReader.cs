using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Xml.Serialization;
using Ixrodor.Providers.NicoVideo.DataModel;
using System.IO;
using System.Threading;
using System.Linq;
using Thread = System.Threading.Thread;

namespace Ixrodor.Providers.NicoVideo {
	/// <summary>
	/// Reads one channel's comments on a background thread and queues them until GetNewCommentsImpl
	/// drains the queue.
	/// </summary>
	internal class NicoVideoReader : ArticleReaderBase {
		static readonly string[] NICOVIDEO_LINE_SPLITTER = new[] { "\r\n", "\n", "\r" };

		readonly ArticleDesc desc;
		readonly Thread thread;
		
		long maxCommentId;
		int readCount;
		// The error that stopped the reading thread, handed to every later GetNewCommentsImpl.
		volatile Exception failure;
		volatile Socket socket;

		public NicoVideoReader(ArticleDesc desc) {
			this.desc = desc;

			thread = new Thread(UndertakeRead);
			thread.Start();
		}

		protected override void DisposeImpl() {
			// Interrupting wakes the thread from a sleep; closing the socket ends a blocking Receive.
			thread.Interrupt();
			socket?.Close();
		}

		readonly ConcurrentQueue<Chat> chats = new ConcurrentQueue<Chat>();

		void UndertakeRead() {
			Thread.CurrentThread.IsBackground = true;

			string threadId;
			string address;
			int port;

			try {
				using (var client = new WebClient()) {
					client.Encoding = Encoding.UTF8;
					client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
					client.Headers.Add("User-Agent", "NicoNicoCommentary");
					client.Headers.Add("Host", "jk.nicovideo.jp");
					client.Headers.Add("Cache-Control", "no-cache");

					// The reply is "key=value&..." parsed case-insensitively; a failed request or a
					// missing key stops the reader with that error.
					var parameters = client.UploadString("http://jk.nicovideo.jp/api/v2_app/getflv", "v=" + desc.BoardName).Split(new[] { '&' }).Select(kv => kv.Split(new[] { '=' })).ToDictionary(kv => kv[0], kv => kv[1], StringComparer.OrdinalIgnoreCase);
					threadId = parameters["thread_id"];
					address = parameters["ms"];
					port = Int32.Parse(parameters["ms_port"]);
				}

				while (!Disposed) {
					using (var socket = this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
						try {
							socket.Connect(address, port);
						}
						catch (Exception) {
							// After a failed connect, waits 15 seconds before retrying so the
							// server is not hammered.
							Thread.Sleep(TimeSpan.FromSeconds(15));
							continue;
						}

						// res_from of -10 asks for the latest ten comments as backlog on
						// connecting.
						var query = String.Format(@"<thread thread=""{0}"" version=""20061206"" res_from=""-10"" />", threadId);

						socket.Send(Encoding.UTF8.GetBytes(query));
						// The server expects each XML request to end with a NUL byte.
						socket.Send(new byte[1]);

						var data = new byte[2048];
						var ser = new XmlSerializer(typeof(Chat));
						// Each packet ends with a NUL; one Receive may hold several packets, or part
						// of one, so the bytes gather here until their NUL arrives.
						var packet = new MemoryStream();

						while (!Disposed && socket.Connected) {
							var dataLength = socket.Receive(data);
							if (dataLength == 0) break;
							for (int i = 0; i < dataLength; i++) {
								if (data[i] != 0) {
									packet.WriteByte(data[i]);
									continue;
								}
								var bytes = packet.ToArray();
								packet.SetLength(0);
								// Byte 1 is checked against 'c' so only "<chat" packets are parsed;
								// other packets are skipped. A parse failure stops the reader via the
								// outer catch.
								if (bytes.Length > 1 && bytes[1] == 0x63)
									chats.Enqueue((Chat)ser.Deserialize(new MemoryStream(bytes, false)));
							}
						}

						try {
							socket.Shutdown(SocketShutdown.Both);
							socket.Disconnect(false);
						}
						catch { }
						try {
							socket.Close();
						}
						catch { }
					}
				}
			}
			catch (Exception ex) {
				failure = ex;
			}
		}

		TimeSpan ClockDiff = TimeSpan.Zero;

		public override void Reset() {
			maxCommentId = 0;
		}

		public override void GetNewCommentsImpl<T>(CommentArchiveHandler<T> handler, T state) {

			var archive = new CommentArchive();

			try {
				foreach (var packet in chats.Flush()) {
					var comment = new Comment(
						++readCount,
						DateTime.UnixEpoch.AddSeconds(packet.Date),
						(packet.Body ?? "").Split(NICOVIDEO_LINE_SPLITTER, StringSplitOptions.None),
						new[] { packet.UserId, packet.Mail },
						CommentType.Written,
						null);
					// Records the last packet's number, not the largest one seen.
					maxCommentId = packet.No;
					archive.Add(comment);
				}
			}
			catch (Exception ex) {
				try {
					handler(archive, ex, state);
				}
				catch (Exception) { }
				return;
			}

			handler(archive, failure, state);
		}
	}
}
