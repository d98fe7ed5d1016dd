using System;

namespace Ixrodor {
	/// <summary>
	/// Defines the key of a board.
	/// </summary>
	public struct BoardKey : IEquatable<BoardKey> {
        public readonly Uri PermanentUrl;

        public static BoardKey Parse(string url) {
            return new BoardKey(new Uri(url.TrimEnd(new[] { '/' })));
        }

        private BoardKey(Uri permanentUrl) {
            this.PermanentUrl = permanentUrl;
        }

        [Obsolete]
        public BoardKey(string domain, string name) {
            PermanentUrl = new Uri(string.Format("http://{0}/{1}", domain, name));
        }

		public BoardKey(Service service, string name) {
            // The key is always built with the http scheme from the service domain, so it equals a
            // parsed key only when the parsed URL uses the same scheme and host.
            PermanentUrl = new Uri(string.Format("http://{0}/{1}", service.Domain, name));
		}

		public string Name {
			get {
				return PermanentUrl.AbsolutePath.Trim(new[] { '/' });
			}
		}

        public static bool operator ==(BoardKey a, BoardKey b) {
            return a.PermanentUrl == b.PermanentUrl;
        }

        public static bool operator !=(BoardKey a, BoardKey b) {
            return a.PermanentUrl != b.PermanentUrl;
        }

        public bool Equals(BoardKey other) {
            return this == other;
        }

        public override bool Equals(object obj) {
            if (!(obj is BoardKey)) return false;
            return Equals((BoardKey)obj);
        }

        public override int GetHashCode() {
            return PermanentUrl.GetHashCode();
        }

		public override string ToString() {
			return this.PermanentUrl.ToString();
		}
	}
}
