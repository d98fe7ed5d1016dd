using System;
using System.Collections.Generic;
using System.Linq;
using AngleSharp;
using AngleSharp.Dom;

namespace Ixrodor.Providers {
	/// <summary>
	/// Base for scrapers that pull posts out of a thread's read.cgi HTML page; each subclass knows
	/// one or more page layouts.
	/// </summary>
	public abstract class ReadCgiStrategy {
		public abstract IEnumerable<ReadCgiPost> ExtractPosts(string html);

		#region Protected members

		/// <summary>
		/// Removes one leading occurrence of x, if present; the comparison is culture-sensitive
		/// because StartsWith is called without a comparison type.
		/// </summary>
		protected static string TrimStart(string s, string x) {
			if (!s.StartsWith(x)) return s;
			return s.Substring(x.Length);
		}

		protected static string TrimEnd(string s, string x) {
			if (!s.EndsWith(x)) return s;
			return s.Substring(0, s.Length - x.Length);
		}

		/// <summary>
		/// Returns the text between the first startTag at or after startIndex and the next endTag,
		/// or null if either is missing. The startTag is searched only up to the next post, so a
		/// missing tag never picks up a later post's content.
		/// </summary>
		protected static string ExtractDiv(string html, int startIndex, string startTag, string endTag = "</div>") {
			int next = html.IndexOf("<div class=\"post\"", startIndex + 1);
			int start = html.IndexOf(startTag, startIndex);
			if (start < 0 || (next >= 0 && start > next)) return null;
			start += startTag.Length;
			int end = html.IndexOf(endTag, start);
			if (end < 0) return null;
			return html.Substring(start, end - start);
		}

		/// <summary>
		/// Breadth-first search for a descendant with the tag and, optionally, an exact class. If
		/// nothing matches, it recurses only into children that have no class attribute.
		/// </summary>
		protected static IElement FindChild(IElement e, string tagName, string className = null) {
			if (e == null) return null;

			IElement found = EnumChildren(e).FirstOrDefault(child => {
				if (!child.TagName.Equals(tagName, StringComparison.InvariantCultureIgnoreCase)) return false;
				if (className != null) {
					string cn = child.Attributes["class"]?.Value;
					if (cn == null || !string.Equals(cn, className, StringComparison.InvariantCultureIgnoreCase)) return false;
				}
				return true;
			});

			if (found != null) return found;

			return EnumChildren(e)
				.Where(child => child.Attributes["class"] == null)
				.Select(child => FindChild(child, tagName, className))
				.FirstOrDefault();
		}

		/// <summary>
		/// Yields every descendant level by level, so the shallowest match is found first.
		/// </summary>
		protected static IEnumerable<IElement> EnumChildren(IElement e) {
			var queue = new Queue<IElement>();
			foreach(var c in e.Children){
				queue.Enqueue(c);
			}
			while (queue.Count > 0) {
				var child = queue.Dequeue();
				yield return child;
				foreach (var c in child.Children) {
					queue.Enqueue(c);
				}
			}
		}

		#endregion
	}
}
