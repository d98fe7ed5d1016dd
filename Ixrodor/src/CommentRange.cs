/*
 * Describes an inclusive span of comment numbers and pulls the matching entries out of a
 * SortedList keyed by number. A LastNumber of -1 marks a range that is open to the end. TakeFrom
 * maps that to a null upper bound before calling GetComments. GetComments fills in the list's
 * first or last key for a missing bound, then copies out either only the present entries or one
 * slot per number, with gaps left as default values.
 */
using System;
using System.Collections.Generic;

namespace Ixrodor {
    public struct CommentRange : IEquatable<CommentRange> {
        public readonly int StartNumber;
        public readonly int LastNumber;

        public CommentRange(int number) {
            this.StartNumber = number;
            this.LastNumber = number;
        }

        public CommentRange(int start, int last) {
            this.StartNumber = start;
            this.LastNumber = last;
        }

        public static bool operator==(CommentRange a, CommentRange b) {
            return a.StartNumber == b.StartNumber && a.LastNumber == b.LastNumber;
        }

        public static bool operator!=(CommentRange a, CommentRange b) {
            return a.StartNumber != b.StartNumber || a.LastNumber != b.LastNumber;
        }

        public bool Equals(CommentRange other) {
            return other.StartNumber == this.StartNumber && other.LastNumber == this.LastNumber;
        }

        public override bool Equals(object obj) {
            if (!(obj is CommentRange)) return false;
            return Equals((CommentRange)obj);
        }

        public override int GetHashCode() {
            // Shifts LastNumber into the high half so that ranges such as 3-5 and 5-3 hash
            // differently.
            return StartNumber ^ (LastNumber << 16);
        }

        public override string ToString() {
            // A one-number range prints as "7", a span as "3-10".
            if (StartNumber == LastNumber) return StartNumber.ToString();
            return StartNumber.ToString() + "-" + LastNumber.ToString();
        }

        public bool IsOpenRange {
            get { return this.LastNumber == -1; }
        }

        public bool Contains(int p) {
            // An open range has no upper limit, so (5, -1) contains every number from 5 up.
            return this.StartNumber <= p && (this.IsOpenRange || p <= this.LastNumber);
        }

        public T[] TakeFrom<T>(SortedList<int, T> list, bool nullIfUnavailable = false) {
            int n1 = this.StartNumber;
            var n2 = (this.IsOpenRange) ? (int?)null : this.LastNumber;
            return CommentRangeUtility.GetComments(list, n1, n2, nullIfUnavailable, null);
        }
    }

    static class CommentRangeUtility {
        static readonly Comment[] EmptyCommentArray = new Comment[0];

        static T[] GetEmptyArray<T>(T[] givenArray) {
            // Returns the caller's empty array when one is given, otherwise a fresh one.
            return givenArray ?? new T[0];
        }

        public static T[] GetComments<T>(SortedList<int, T> list, int? startNumber, int? lastNumber, bool nullIfUnavailable, T[] emptyArray) {
            // An empty list yields an empty array even when nullIfUnavailable is set.
            if (list.Count == 0) return GetEmptyArray(emptyArray);

            int n1 = (startNumber != null) ? (int)startNumber : list.Keys[0];                   // Inclusive.
            int n2 = (lastNumber != null) ? (int)lastNumber : list.Keys[list.Count - 1];        // Inclusive.

            // A start above the end, such as 10-5 or an open range starting past the last key,
            // gives an empty array.
            if (n1 > n2) return GetEmptyArray(emptyArray);

            if (n1 == n2) {
                // single.
                int i1 = list.IndexOfKey(n1);
                // With nullIfUnavailable, a missing single number gives a one-element array
                // holding the default value.
                if (i1 >= 0) return new[] { list.Values[i1] };
                else if (nullIfUnavailable) return new T[1];
                else return GetEmptyArray(emptyArray);
            } else {
                // ranged.
                int i1 = list.IndexOfKey(n1);
                // A missing start falls to the first key at or above it. If there is none, the
                // index is left past the last item, so the range is empty.
                if (i1 < 0) {
                    i1 = list.Count; // Not found.
                    for (int i = 0; i < list.Count; ++i) {
                        if (list.Keys[i] >= n1) {
                            i1 = i;
                            break;
                        }
                    }
                }

                int i2 = list.IndexOfKey(n2);
                if (i2 < 0) {
                    // A missing end falls to the last key below it. The loop scans from i1 for the
                    // first key at or above n2 and steps back one; if every key is below n2, the
                    // last index is used. For keys 1,3,5,7 and range 2-6, i1 is 1 (key 3) and i2
                    // is 2 (key 5).
                    i2 = list.Count - 1; // Not found.
                    for (int i = i1; i < list.Count; ++i) {
                        if (list.Keys[i] >= n2) {
                            i2 = i - 1;
                            break;
                        }
                    }
                }

                if (!nullIfUnavailable) {
                    // When no key falls inside the range, i1 passes i2 and the result is empty.
                    if (i1 > i2) return GetEmptyArray(emptyArray);
                    var list2 = new T[i2 - i1 + 1];
                    for (int j = 0; j < list2.Length; ++j) {
                        list2[j] = list.Values[i1 + j];
                    }
                    return list2;
                } else {
                    // Makes one slot per number from n1 to n2, ignoring i1 and i2. Numbers missing
                    // from the list keep the default value, so keys 1,3,5 with range 1-4 give [v1,
                    // default, v3, default].
                    var list2 = new T[n2 - n1 + 1];
                    for (int i = 0; i < list2.Length; i++) {
                        int index = list.IndexOfKey(n1 + i);
                        if (index >= 0) {
                            list2[i] = list.Values[index];
                        }
                    }
                    return list2;
                }
            }
        }
    }
}
