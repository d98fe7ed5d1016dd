/*
 * Holds one immutable comment with its number, UTC time, body and data lines, and type flags. The
 * == operator compares content: the number, the essential bits of the type, and the body and data
 * through Utility.AreEqual. Source and attribute bits are ignored, so the same comment fetched
 * from different sources compares equal. Equals(object) throws, so comments must be compared with
 * ==, not through collections that call Equals.
 */
using System;

namespace Ixrodor {
    /// <summary>
    /// 投稿（レス）
    /// </summary>
    public sealed class Comment {
        public readonly int      Number;
        public readonly DateTime Time;
        public readonly Nullable<DateTime> ServerTime;
        public readonly string[] Body;
        public readonly string[] Data;
        public readonly CommentType Type;

        public Comment(int number, DateTime time, string[] body, string[] data, CommentType type, DateTime? serverTime = null) {
            if (number < 0) throw new ArgumentOutOfRangeException("number");
            if (body == null) throw new ArgumentNullException("body");
            // Local or unspecified times are rejected, so every stored Time is UTC.
            if (time.Kind != DateTimeKind.Utc) throw new ArgumentException("Kind of time is not UTC", "time");
            this.Number = number;
            this.Time = time;
            this.Body = body;
            this.Data = data;
            this.Type = type;
            this.ServerTime = serverTime;
        }

        public override bool Equals(object obj) {
            throw new NotSupportedException("Comment.Equals");
        }

        public override int GetHashCode() {
            // The hash is the number alone, which is consistent with ==, since equal comments
            // always share a number.
            return this.Number;
        }

        public static bool operator ==(Comment obj1, Comment obj2) {
            // Casts to object so these null checks do not recurse into this operator.
            if ((object)obj1 == null && (object)obj2 == null) return true;
            if ((object)obj1 == null || (object)obj2 == null) return false;
            if (obj1.Number != obj2.Number) return false;
            if ((obj1.Type & CommentType.ESSENTIAL_MASK) != (obj2.Type & CommentType.ESSENTIAL_MASK)) return false;
            if (!Utility.AreEqual(obj1.Body, obj2.Body)) return false;
            if (!Utility.AreEqual(obj1.Data, obj2.Data)) return false;
            return true;
        }

        public static bool operator !=(Comment obj1, Comment obj2) {
            return !(obj1 == obj2);
        }
    }
}
