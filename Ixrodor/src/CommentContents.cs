using System;

namespace Ixrodor {
    /// <summary>
    /// Artificial description of comment.
    /// </summary>
    public sealed class CommentContents : IEquatable<CommentContents> {
        public readonly Comment Source;

        private readonly string author;

        /// <summary>
        /// Normally, name of audience.
        /// e.g. ``ワッチョイded3-2WnJ''
        /// </summary>
        private readonly string repl;


        /// <summary>
        /// A credential of author.
        /// </summary>
        private readonly string trip;


        /// <summary>
        /// username or e-mail addess of author.
        /// </summary>
        private readonly string mail;


        /// <summary>
        /// A digest of author's address or connection.
        /// 
        /// In 2ch, this is displayed with the headder 'ID:'.
        /// </summary>
        private readonly string hash;


        private readonly string beId;


        /// <summary>
        /// Timestamp with the 2ch's service.
        /// May be null when we could not know it.
        /// </summary>
        public readonly DateTime? Time;

        /// <summary>
        /// Title of the article which present at the time of writing the comment.
        /// </summary>
        public readonly string ArticleTitle;

        public CommentContents(Comment source, string author, string repl, string trip, string mail, string hash, string beid, DateTime? time, string articleTitle) {
            if (source == null) throw new ArgumentNullException("source");
            this.Source = source;

            this.author = author;

            this.repl = repl;
            this.trip = trip;
            this.mail = mail;
            this.hash = hash;
            this.beId = beid;

            this.Time = time;

            this.ArticleTitle = articleTitle;
        }

        /// <summary>
        /// Short form with repl, trip, beid and article title left null.
        /// </summary>
        public CommentContents(Comment source, string author, string mail, string hash, DateTime? time)
            : this(source, author, null, null, mail, hash, null, time, null) {
        }

        public int Number {
            get { return Source.Number; }
        }

        public string[] Body {
            get { return Source.Body; }
        }

        public CommentType Type {
            get { return Source.Type; }
        }

        public string Author {
            get { return author; }
        }

        public string Repl {
            get { return repl; }
        }

        public string Trip {
            get { return trip; }
        }

        public string Mail {
            get { return mail; }
        }

        public string Hash {
            get { return hash; }
        }

        public string BeId {
            get { return beId; }
        }

        public bool Equals(CommentContents other) {
            // The same Source instance short-circuits to equal. Otherwise Source is compared with
            // Comment's ==, not Equals, which would throw. Repl and ArticleTitle never take part.
            if ((object)Source == (object)other.Source) return true;
            if (Source == other.Source && string.Equals(Author, other.Author) && string.Equals(Mail, other.Mail) && string.Equals(Trip, other.Trip)
                    && string.Equals(Hash, other.Hash) && string.Equals(BeId, other.BeId) && Nullable.Equals(Time, other.Time)) return true;
            return false;
        }

        public override bool Equals(object obj) {
            // A null argument fails this test and returns false, so Equals(CommentContents) never
            // sees a null argument from here.
            if (!(obj is CommentContents)) return false;
            return Equals((CommentContents)obj);
        }

        public override int GetHashCode() {
            // The hash is the comment number, so it stays consistent with equality, which needs
            // equal numbers.
            return Source.GetHashCode();
        }
    }
}
