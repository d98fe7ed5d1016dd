/*
 * Packs a comment's kind, where it was fetched from, and extra attributes into one flags value,
 * with each group under its own mask. Only the bits under ESSENTIAL_MASK take part in Comment
 * equality; the source and attribute groups describe how a copy was obtained. The extension
 * methods each test a single bit, so one value can report several states at once, such as written,
 * from a web server and first retrieved.
 */
using System;

namespace Ixrodor {
    [Flags]
    public enum CommentType {
        Invalid = 0,

        /// <summary>
        /// 最低限の機能に必要なタイプの種類。0 - 255 を使用。
        /// Typeの種類の数は255を超えられない。
        /// なるべく256以上の数を増やさないように。
        /// </summary>
        ESSENTIAL_MASK = 0xff,

        /// <summary>
        /// コメント。
        /// </summary>
        Written       = 1 << 0,

        /// <summary>
        /// 削除されたコメント。
        /// </summary>
        Deleted       = 1 << 1,

        /// <summary>
        /// システム生成のダミーコメント。
        /// </summary>
        Generated     = 1 << 2,

        /// <summary>
        /// 記事末端を示すコメント。
        /// </summary>
        EndOfArticle  = 1 << 3,


        /// <summary>
        /// データの取得に関するタイプの種類。 8 - 11 を使用。
        /// この値は、コメントの比較に使用しない。
        /// </summary>
        SOURCETYPE_MASK  = 0xf00,

        /// <summary>
        /// WebサーバからのDownload
        /// </summary>
        WebServer   = 1 << 8,

        /// <summary>
        /// P2Pからの取得
        /// </summary>
        PeerNetwork = 1 << 9,

        /// <summary>
        /// ローカルストリームからの取得
        /// </summary>
        LocalStream = 1 << 10,


        /// <summary>
        /// 追加的な情報に関するタイプの種類。 12 - 15 を使用。
        /// この値は、コメントの比較に使用しない。
        /// </summary>
        ATTRIBUTE_MASK = 0xf000,


        /// <summary>
        /// 最初に取得されたコメント
        /// </summary>
        FirstRetrieve = 1 << 12,
    }

    public static class CommentTypeExtentions {
        public static bool IsInvalid(this CommentType self) {
            // Invalid is zero, so this is true only when no flag of any group is set; a value with
            // only a source bit is not invalid.
            return self == CommentType.Invalid;
        }

        public static bool IsWritten(this CommentType self) {
            return (self & CommentType.Written) != 0;
        }

        public static bool IsDeleted(this CommentType self) {
            return (self & CommentType.Deleted) != 0;
        }

        public static bool IsGenerated(this CommentType self) {
            return (self & CommentType.Generated) != 0;
        }

        public static bool IsEndOfArticle(this CommentType self) {
            return (self & CommentType.EndOfArticle) != 0;
        }

        /// <summary>
        /// Tests bit 8, which lies under SOURCETYPE_MASK and so never affects comment equality.
        /// </summary>
        public static bool FromWebServer(this CommentType self) {
            return (self & CommentType.WebServer) != 0;
        }

        public static bool FromPeerNetwork(this CommentType self) {
            return (self & CommentType.PeerNetwork) != 0;
        }

        public static bool FromLocalStream(this CommentType self) {
            return (self & CommentType.LocalStream) != 0;
        }

        public static bool IsFirstRetrieve(this CommentType self) {
            return (self & CommentType.FirstRetrieve) != 0;
        }
    }
}
