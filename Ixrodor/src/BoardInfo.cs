/*
 * Bundles a board's descriptor with its service, title and group so a caller can fetch the board
 * later. Equality, inequality and hashing all compare only Key, so two infos with different titles
 * or groups but the same key are equal. GetBoard asks the service for the board by descriptor,
 * then stamps this info's title onto the returned board.
 */
using System;

namespace Ixrodor {
    /// <summary>
    /// Provides enough information to access the board
    /// </summary>
    public struct BoardInfo : IEquatable<BoardInfo> {
        /// <summary>
        /// The service of the board; GetBoard reads it, so a default-constructed BoardInfo has no
        /// service to call.
        /// </summary>
        public readonly Service  Serive;
        public readonly BoardDesc Desc;
        
        public readonly string   Title;
        public readonly string   Group;

        public BoardInfo(Service service, BoardDesc desc, string title, string group) {
            Serive = service;
            Desc = desc;

            Title = title;
            Group = group;
        }

        public BoardKey Key {
            get { return Desc.Key; }
        }

        public string Name {
            get { return Desc.Name; }
        }

        public static implicit operator BoardDesc (BoardInfo self) {
            return self.Desc;
        }

        /// <summary>
        /// The title, group and service are ignored here; only the keys are compared.
        /// </summary>
        public static bool operator == (BoardInfo a, BoardInfo b) {
            return a.Key == b.Key;
        }

        public static bool operator != (BoardInfo a, BoardInfo b) {
            return a.Key != b.Key;
        }

        public bool Equals(BoardInfo other) {
            return this == other;
        }

        public override bool Equals(object obj) {
            if (!(obj is BoardInfo)) return false;
            return Equals((BoardInfo)obj);
        }

        public override int GetHashCode() {
            return Key.GetHashCode();
        }

        public override string ToString() {
            return string.Format("[{0}] {1}", Name, Title);
        }

        public Board GetBoard() {
            var board = Serive.GetBoard(Desc);
            // The title is set after the fetch, so the returned board carries this info's title.
            board.Title = Title;
            return board;
        }
    }
}
