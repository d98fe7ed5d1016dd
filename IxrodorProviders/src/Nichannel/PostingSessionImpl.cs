/*
 * Builds a form as an ordered list of name and value fields, which the constructor fills and
 * callers then adjust through the indexer and ChangeFieldName, and posts it with PostMessageImpl.
 * Each post encodes the fields as they stand at that moment in Encoding and sends them with the
 * instance's own cookie container. The reply is decoded in the same Encoding. Fields and cookies
 * persist across calls, so one instance carries what its last reply set into the next post.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Ixrodor.Net;

namespace Ixrodor.Providers.Nichannel
{
	/// <summary>
	/// The reply form of one message, sent to the board's CGI. The hidden inputs of the page that
	/// comes back replace the fields, so posting the same session again answers a board's
	/// confirmation page.
	/// </summary>
	class PostingSessionImpl : PostingSession
	{
		static readonly Regex reInput = new Regex(@"<input (?<attr>[^>]+)>", RegexOptions.IgnoreCase);
		/// <summary>
		/// A value may be double-quoted, single-quoted or bare up to whitespace or '&gt;', and all
		/// three forms fill the same value group. For example, `type=hidden name='key' value="123"`
		/// gives type → hidden, name → key and value → 123.
		/// </summary>
		static readonly Regex reAttr = new Regex(@"(?<name>\w+)=(""(?<value>[^""]*)""|'(?<value>[^']*)'|(?<value>[^\s>]+))", RegexOptions.ExplicitCapture);

		private readonly ArticleDesc desc;
		private readonly string postUrl;
		private readonly string refererUrl;
		private readonly string author;
		private readonly string mailto;
		private readonly string[] body;
		/// <summary>
		/// A list keeps the posted order and lets a field be renamed in place. Names are compared
		/// case-sensitively, so "bbs" and "BBS" are separate fields.
		/// </summary>
		private readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
		private readonly CookieContainer cookies = new CookieContainer();

		public PostingSessionImpl(ArticleDesc desc, string postUrl, string refererUrl, string boardName, string articleName, string author, string mailto, string[] body)
		{
			this.desc = desc;
			this.postUrl = postUrl;
			this.refererUrl = refererUrl;
			this.author = author;
			this.mailto = mailto;
			this.body = body;
			Encoding = Encoding.GetEncoding("Shift_JIS");

			this["submit"] = "書き込む";
			this["FROM"] = author;
			this["mail"] = mailto;
			this["MESSAGE"] = string.Join("\r\n", body);
			this["bbs"] = boardName;
			this["key"] = articleName;
			// The form time is set ten minutes in the past, as Unix seconds.
			this["time"] = ((long)(DateTime.UtcNow - TimeSpan.FromMinutes(10) - DateTime.UnixEpoch).TotalSeconds).ToString();
		}

		public Encoding Encoding { get; set; }

		public override ArticleDesc ArticleDesc { get { return desc; } }
		public override string Author { get { return author; } }
		public override string Trip { get { return null; } }
		public override string Mail { get { return mailto; } }
		public override string[] Body { get { return body; } }

		/// <summary>
		/// Setter only: an existing name has its value replaced at its position, and a new name is
		/// added at the end.
		/// </summary>
		public string this[string name]
		{
			set
			{
				var i = fields.FindIndex(f => f.Key == name);
				if (i < 0)
					fields.Add(new KeyValuePair<string, string>(name, value));
				else
					fields[i] = new KeyValuePair<string, string>(name, value);
			}
		}

		public void ChangeFieldName(string oldName, string newName)
		{
			// An absent oldName does nothing. If newName is already present, both entries then
			// carry that name, and the indexer afterwards reaches only the first.
			var i = fields.FindIndex(f => f.Key == oldName);
			if (i >= 0)
				fields[i] = new KeyValuePair<string, string>(newName, fields[i].Value);
		}

		protected override string PostMessageImpl(PostingContext context, TimeSpan timeout, IWebProxy proxy)
		{
			var form = new FormDataBuilder(Encoding);
			form.Append(fields);

			var req = NetUtility.CreateDefaultRequest(postUrl, false, true);
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			req.Referer = refererUrl;
			req.Timeout = req.ReadWriteTimeout = (int)timeout.TotalMilliseconds;
			req.CookieContainer = cookies;
			if (proxy != null)
				req.Proxy = proxy;
			using (var st = req.GetRequestStream())
				form.WriteTo(st);

			string html;
			using (var res = req.GetResponse())
			using (var reader = new StreamReader(res.GetPlainStream(), Encoding))
				html = reader.ReadToEnd();

			// Only inputs of type hidden that have both a name and a value are taken. Their
			// entity-decoded values overwrite or add fields, and fields the page does not mention
			// keep their old values. Attribute names match in any case, and a repeated attribute
			// keeps its last value.
			foreach (Match input in reInput.Matches(html))
			{
				var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (Match attr in reAttr.Matches(input.Groups["attr"].Value))
					attrs[attr.Groups["name"].Value] = HttpUtility.HtmlDecode(attr.Groups["value"].Value);
				string type, name, value;
				if (attrs.TryGetValue("type", out type) && string.Equals(type, "hidden", StringComparison.OrdinalIgnoreCase)
					&& attrs.TryGetValue("name", out name) && attrs.TryGetValue("value", out value))
					this[name] = value;
			}
			return html;
		}
	}
}
