/*
 * Holds one thread's comments for a board and sends replies to it. Readers push parsed comments in
 * through ReceiveComments, and the smallest clock offset from response Date headers through
 * UpdateServerToLocalTimeInterval. The indexer and GetComments read the shared list under a lock
 * on that list. A comment flagged as over-1000 is never stored; instead it sets over1000, which
 * IsTerminated reports. Posting starts at CreatePostingContext, whose context later calls
 * PostMessageInternal to send form bytes to CgiUri with the session's cookies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace Ixrodor.Providers.BBS
{
	abstract class ArticleImpl : Article
	{
		private static readonly string UserAgent = "Monazilla/1.00";
		protected readonly BoardImpl    board;
		private readonly ArticleDesc    desc;

		/// <summary>
		/// Set by ReceiveComments, and also directly by ArticleReaderImpl.GetNewComments when it
		/// parses an over-1000 marker.
		/// </summary>
		internal volatile bool over1000;

		#region utility properties
		public override int              CommentCount { get { return comments.Count; } }
		public abstract Uri              DatUri { get; }
		public abstract Uri              CgiUri { get; }
		public abstract string         RefererUrl { get; }

		public override Comment          this[int index]
		{
			get
			{
				Comment res;
				lock (comments)
					res = comments[index];
				return res;
			}
		}
		#endregion

		/// <summary>
		/// Smallest local-minus-server offset seen so far. It stays null until the first Date
		/// header arrives, and ServerToLocalTime reports zero until then.
		/// </summary>
		private          TimeSpan? serverToLocalTime = null;
		private readonly List<Comment>   comments = new List<Comment>();

		public ArticleImpl(BoardImpl board, ArticleDesc adesc)
		{
			this.board = board;
			this.desc = adesc;
		}

		internal void ReceiveComments(IList<Comment> comments)
		{
			lock (this.comments)
			{
				// Over-1000 markers only raise the flag, so CommentCount counts real comments
				// only.
				foreach (var c in comments)
				{
					if (c.IsOver1000)
						over1000 = true;
					else
						this.comments.Add(c);
				}
			}
		}

		/// <summary>
		/// Keeps the minimum: offsets of 3 s, then 1 s, then 2 s leave 1 s.
		/// </summary>
		internal void UpdateServerToLocalTimeInterval(TimeSpan dt)
		{
			if (this.serverToLocalTime == null || dt < this.serverToLocalTime)
				this.serverToLocalTime = dt;
		}

		#region from Article impl
		public override Board            Board { get { return board; } }
		public override ArticleKey       Key { get { return desc.Key; } }
		public override string           Title { get { return desc.Title; } }
		public override bool             IsTerminated { get { return over1000; } }
		public override TimeSpan         ServerToLocalTime
		{
			get { return serverToLocalTime ?? TimeSpan.Zero; }
		}
		public override Comment[]        GetComments()
		{
			return comments.ToArrayLocked();
		}
		#endregion

		/// <summary>
		/// Writes data as the request body before calling GetResponse. Redirects are not followed,
		/// so a 3xx answer comes back to the caller as the response. Both the timeout and the
		/// read/write timeout are 5000 ms. The caller must close the returned response.
		/// </summary>
		internal HttpWebResponse PostMessageInternal(byte[] data, PostingSession session)
		{
			var req = (HttpWebRequest)WebRequest.Create(CgiUri);
			req.Method = WebRequestMethods.Http.Post;
			req.ContentType = "application/x-www-form-urlencoded";
			req.ContentLength = data.Length;
			req.UserAgent = UserAgent;
			req.Referer = RefererUrl;
			req.KeepAlive = true;
			req.Timeout = 5 * 1000; // 5sec
			req.ReadWriteTimeout = req.Timeout;
			req.AllowAutoRedirect = false;
			req.CookieContainer = session.Cookies;

			using (var stream = req.GetRequestStream())
			{
				stream.Write(data, 0, data.Length);
				stream.Flush();
			}

			var response = (HttpWebResponse)req.GetResponse();
			return response;
		}

		public override PostingContext   CreatePostingContext(string author, string mail, string[] body)
		{
			return new PostingContextImpl(this, author, mail, body);
		}
	}
}
