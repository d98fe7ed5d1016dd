/*
 * Builds and sends a reply form for a thread, then learns extra form fields from the server's
 * answer. The constructor fills default fields from the article, author, mail and message.
 * PostMessage encodes these, plus any session fields not already set, as Shift_JIS URL-encoded
 * form data and posts them through the article. Inputs found in the returned HTML update known
 * fields or are stored in the session, so a later PostMessage with the same session sends them
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Ixrodor.Providers.BBS
{
	sealed class PostingContextImpl : PostingContext
	{
		static readonly Regex reInput = new Regex(@"<input (?<attr>[^>]+)>", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
		static readonly Encoding SJIS = Encoding.GetEncoding("shift_jis");
		/// <summary>
		/// Fields listed here go first, in this order; any other known fields follow in the
		/// dictionary's order.
		/// </summary>
		static readonly string[] FieldOrder = new[] {"submit", "FROM", "mail", "MESSAGE", "bbs", "key", "time"};

		private readonly ArticleImpl article;
		private readonly Dictionary<string, string> formdata = new Dictionary<string, string>(); // default param
		public readonly string Author;
		public readonly string MailTo;
		public readonly string[] Message;

		internal PostingContextImpl(ArticleImpl article, string author, string mailto, string[] msg)
		{
			this.article = article;
			this.Author = author;
			this.MailTo = mailto;
			this.Message = msg;

			formdata["bbs"] = article.Board.Name;
			formdata["key"] = article.Key.Number;
			// Unix seconds taken ten minutes before now. For example, at epoch second 1000000 this
			// field is 999400.
			TimeSpan ts = DateTime.UtcNow - TimeSpan.FromMinutes(10) - DateTime.UnixEpoch;
			formdata["time"] = ((long)ts.TotalSeconds).ToString();
			formdata["submit"] = "書き込む";
			formdata["FROM"] = author;
			formdata["mail"] = mailto;
			// Message lines are joined with CRLF.
			formdata["MESSAGE"] = string.Join("\r\n", Message);
		}

		public bool ContainsKey(string name)
		{
			return formdata.ContainsKey(name);
		}

		private void AppendFormDataField(StringBuilder buf, string name, string value)
		{
			if (buf.Length > 0)
				buf.Append('&');
			buf.AppendFormat("{0}={1}", name, HttpUtility.UrlEncode(value, SJIS));
		}

		/// <summary>
		/// Known fields are written first, then session fields whose names are not known fields, so
		/// a session value never overrides a known one.
		/// </summary>
		private string GetQueryString(PostingSession session)
		{
			var sb = new StringBuilder();
			foreach (var name in FieldOrder.Concat(formdata.Keys).Distinct())
			{
				if (formdata.ContainsKey(name))
					AppendFormDataField(sb, name, formdata[name]);
			}

			foreach (var entry in session.Fields)
			{
				if (!formdata.ContainsKey(entry.Key))
					AppendFormDataField(sb, entry.Key, entry.Value);
			}

			return sb.ToString();
		}

		private void UpdateFormData(string name, string data)
		{
			formdata[name] = data;
		}

		/// <summary>
		/// Attribute names are lower-cased, and values have surrounding quotes removed and entities
		/// decoded. For example, &lt;input type=hidden name="k" value="v"&gt; stores k=v in the
		/// session, unless k is already a known field, in which case that field is updated instead.
		/// </summary>
		private void UpdateFromHtml(string html, PostingSession session)
		{
			MatchCollection cols = reInput.Matches(html);
			foreach (Match found in cols)
			{
				if (found.Groups["attr"].Success)
				{
					var attrmap = new Dictionary<string, string>();
					var line = found.Groups["attr"].Value.Trim();
					var attrs = line.Split(' ');
					foreach (var attr in attrs)
					{
						int eqIndex = attr.IndexOf('=');
						if (eqIndex < 0)
							continue;

						var name = attr.Substring(0, eqIndex);
						var value = attr.Substring(eqIndex + 1);

						attrmap[name.ToLower()] = value;
					}

					// An input that has no name or no value attribute, such as a plain submit
					// button, is skipped.
					string rawname, rawvalue;
					if (!attrmap.TryGetValue("name", out rawname) || !attrmap.TryGetValue("value", out rawvalue))
						continue;
					var fieldname = rawname.Trim('"');
					var fieldvalue = HttpUtility.HtmlDecode(rawvalue.Trim('"'));

					if (formdata.ContainsKey(fieldname))
						formdata[fieldname] = fieldvalue;
					else
						session.Fields[fieldname] = fieldvalue;
				}
			}
		}

		/// <summary>
		/// Posts the current fields, reads the reply as Shift_JIS, and updates fields from it
		/// before returning the HTML. The response is closed even when reading fails.
		/// </summary>
		public string PostMessage(PostingSession session)
		{
			var queryString = GetQueryString(session);
			var requestData = SJIS.GetBytes(queryString);

			var response = this.article.PostMessageInternal(requestData, session);
			try
			{
				var stream = response.GetResponseStream();
				var reader = new StreamReader(stream, Encoding.GetEncoding("shift_jis"));
				var html = reader.ReadToEnd();

				UpdateFromHtml(html, session);

				return html;
			}
			finally
			{
				response.Close();
			}
		}
	}
}
