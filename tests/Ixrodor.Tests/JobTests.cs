/*
 * Tests each job the library offers, end to end, through the service and provider plug-ins as a
 * program loads them: parsing URLs, building board menus, board snapshots, reading threads,
 * posting, sign-in, recording and replay, plus a few shared helpers. Most tests first plant a
 * thread's data with Site.Dat, which returns the written file's path, then open it through
 * Service.ParseUrl or Site.Article and read through an ArticleReader. Several tests change static
 * or on-disk state (session ids, the menu URL, boardlist.xml, the recorder's save directory) and
 * put it back in a finally block, so later tests start from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Ixrodor.Providers;
using Xunit;

namespace Ixrodor.Tests
{
    /// <summary>
    /// One test a job the library offers, through the plug-ins as a program loads them.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Upper bound shared by ReadUntil's polling loop and by each PostMessage call.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Both sides are sorted with the ordinal comparer, so the order in which plug-ins are
        /// discovered cannot fail the test. Each exported service and provider must appear exactly
        /// once.
        /// </summary>
        [Fact]
        public void PluginsHoldEveryExportedServiceAndProvider()
        {
            Assert.Equal(
                new[] { "2ch.sc", "blogban.net", "dat.player.example", "demo.commentview.example", "jbbs.shitaraba.net", "jikkyo.org", "live-racing.net", "next2ch.net", "nicovideo.jp", "open2ch.net", "super2ch.net", "vip2ch.com", "yy.kakiko.com" },
                Service.Services.Select(s => s.Domain).OrderBy(d => d, StringComparer.Ordinal));
            Assert.Equal(
                new[] { "Bookmarks", "Demo", "LiveRacing", "Next2ch", "blogban", "jikkyo.org", "nicovideo", "super2ch", "yyかきこ", "おーぷん２ちゃんねる", "したらば掲示板", "VIPサービスBBS", "２ちゃんねる.SC" }.OrderBy(t => t, StringComparer.Ordinal),
                Provider.Providers.Select(p => p.Title).OrderBy(t => t, StringComparer.Ordinal));
        }

        [Fact]
        public void ParseUrlGivesServiceBoardAndThread()
        {
            AssertUrl("http://viper.2ch.sc/news4vip/", "2ch.sc", "http://2ch.sc/news4vip", null);
            AssertUrl("http://viper.2ch.sc/test/read.cgi/news4vip/1765000000/", "2ch.sc", "http://2ch.sc/news4vip", "http://2ch.sc/news4vip/1765000000");
            AssertUrl("http://jbbs.shitaraba.net/game/12345/", "jbbs.shitaraba.net", "http://jbbs.shitaraba.net/game/12345", null);
            AssertUrl("http://jbbs.shitaraba.net/bbs/read.cgi/game/12345/1765000000/", "jbbs.shitaraba.net", "http://jbbs.shitaraba.net/game/12345", "http://jbbs.shitaraba.net/game/12345/1765000000");
            AssertUrl("http://live-racing.net/livebbs/keiba/", "live-racing.net", "http://live-racing.net/keiba", null);
            AssertUrl("http://live-racing.net/livebbs/test/read.cgi/keiba/1765000000/", "live-racing.net", "http://live-racing.net/keiba", "http://live-racing.net/keiba/1765000000");
            // One URL gives both descriptions here: board /7 and article /7/0.
            AssertUrl("http://dat.player.example/7", "dat.player.example", "http://dat.player.example/7", "http://dat.player.example/7/0");
            AssertUrl("http://nicovideo.jp/jk/jk1", "nicovideo.jp", "http://nicovideo.jp/jk1", null);
            // The board output is discarded. The live suffix still yields an article description
            // whose BoardName is jk1.
            Service.ParseUrl("http://nicovideo.jp/jk/jk1/live", out _, out var live);
            Assert.Equal("jk1", live.Value.BoardName);
            // An unknown host gives a null service, and both out descriptions are also null.
            Assert.Null(Service.ParseUrl("http://example.org/board/", out var bdesc, out var adesc));
            Assert.Null(bdesc);
            Assert.Null(adesc);
        }

        /// <summary>
        /// An article of null means the URL is expected to name only a board. adesc?.Key then
        /// yields null instead of throwing.
        /// </summary>
        static void AssertUrl(string url, string domain, string board, string article)
        {
            var service = Service.ParseUrl(url, out var bdesc, out var adesc);
            Assert.Equal(domain, service.Domain);
            Assert.Equal(board, bdesc.Value.Key.ToString());
            Assert.Equal(article, adesc?.Key.ToString());
        }

        /// <summary>
        /// Renders each menu entry as "Group/Title Domain" so a whole menu can be compared as one
        /// string array. Serive is the property name as it stands.
        /// </summary>
        static string[] Menu(string title)
        {
            return Site.Provider(title).CreateBoardMenu().Select(b => b.Group + "/" + b.Title + " " + b.Serive.Domain).ToArray();
        }

        [Fact]
        public void BoardMenusGiveBoardsWithTheirGroups()
        {
            Assert.Equal(new[] { "ニュース/ニュー速VIP 2ch.sc", "雑談/雑談 2ch.sc" }, Menu("２ちゃんねる.SC"));
            Assert.Equal(new[] { "競馬/競馬実況 live-racing.net" }, Menu("LiveRacing"));
            Assert.Equal(new[] { "ゲーム/囲碁/将棋/テスト板 jbbs.shitaraba.net" }, Menu("したらば掲示板"));
            Assert.Equal(new[] { "ニコニコ実況/NHK総合 nicovideo.jp" }, Menu("nicovideo"));
            Assert.Equal(new[] { "デモ/デモ板 demo.commentview.example" }, Menu("Demo"));
            // The Bookmarks provider reads boardlist.xml from the working directory. The entry on
            // an unrecognised host is left out of the menu. The kept entry has an empty group,
            // which gives "/VIP".
            File.WriteAllText("boardlist.xml", "<bookmark><board title=\"VIP\" url=\"http://viper.2ch.sc/news4vip/\"/><board title=\"よそ\" url=\"http://example.org/x/\"/></bookmark>");
            try
            {
                Assert.Equal(new[] { "/VIP 2ch.sc" }, Menu("Bookmarks"));
            }
            finally
            {
                File.Delete("boardlist.xml");
            }
        }

        [Fact]
        public void BoardSnapshotsReportThreadsThatAppearAndVanish()
        {
            // Two threads with one and two comments. Their TraditionalTitle values show the count
            // in brackets, for example "残るスレ (2)".
            Site.Dat("viper.2ch.sc", "snap", "1765000010", Site.ShiftJis, Site.Line("名無し", "一", "消えるスレ"));
            Site.Dat("viper.2ch.sc", "snap", "1765000011", Site.ShiftJis, Site.Line("名無し", "一", "残るスレ"), Site.Line("名無し", "二"));
            var service = Service.ParseUrl("http://viper.2ch.sc/snap/", out var bdesc, out _);
            var board = service.GetBoard(bdesc.Value);

            var first = board.CreateSnapshot();
            Assert.Equal(new[] { "残るスレ (2)", "消えるスレ (1)" }, first.ArticleCollection.Select(a => a.TraditionalTitle).OrderBy(t => t, StringComparer.Ordinal));
            // Takes the article for the thread that will vanish before the second snapshot, so
            // that its IsDropped flag can be checked afterwards.
            var vanishing = first.ArticleCollection.Single(a => a.Key.Name == "1765000010").GetArticle();

            ArticleInfo[] appeared = null, disappeared = null;
            board.OnNewArticlesAppeared += list => appeared = list;
            board.OnArticlesDisappeared += list => disappeared = list;
            // Deleting one dat file and adding another between snapshots makes the second snapshot
            // report exactly one appeared and one disappeared thread through the two events.
            File.Delete(Site.Path("viper.2ch.sc/snap/dat/1765000010.dat"));
            Site.Dat("viper.2ch.sc", "snap", "1765000012", Site.ShiftJis, Site.Line("名無し", "一", "新スレ"));
            board.CreateSnapshot();

            Assert.Equal("1765000012", Assert.Single(appeared).Key.Name);
            Assert.Equal("1765000010", Assert.Single(disappeared).Key.Name);
            Assert.True(vanishing.IsDropped);
            Assert.Equal(2, board.SnapshotCount);
        }

        [Fact]
        public void DatThreadGivesAllCommentsThenOnlyTheNewOne()
        {
            // The <br> in the body splits the first comment into two body lines: "一" and "二".
            var dat = Site.Dat("viper.2ch.sc", "news4vip", "1765000001", Site.ShiftJis, Site.Line("名無し", "一 <br> 二", "読むスレ"), Site.Line("名無し", "三"));
            var article = Site.Article("http://viper.2ch.sc/test/read.cgi/news4vip/1765000001/");
            using var reader = article.CreateReader();

            // The first read returns every comment. Later reads return only lines appended after
            // the last read, so the appended "四" comes back alone as comment 3.
            var first = reader.GetNewComments();
            Assert.Equal(new[] { 1, 2 }, first.Select(c => c.Number));
            Assert.Equal(new[] { "一", "二" }, first[0].Body);
            File.AppendAllText(dat, Site.Line("名無し", "四"), Site.ShiftJis);
            Assert.Equal("四", Assert.Single(reader.GetNewComments()).Body[0]);
            Assert.Equal(3, article.LastCommentNumber);
        }

        [Fact]
        public void OverThousandLineEndsTheArticle()
        {
            // The 1001st "Over 1000 Thread" line still counts as a comment, giving 2 in all.
            // Reading it fires OnTerminated and sets IsOverflow.
            Site.Dat("viper.2ch.sc", "news4vip", "1765000002", Site.ShiftJis, Site.Line("名無し", "一", "埋まるスレ"), "１００１<><>Over 1000 Thread<> このスレッドは１０００を超えました。 <>\n");
            var article = Site.Article("http://viper.2ch.sc/test/read.cgi/news4vip/1765000002/");
            var terminated = false;
            article.OnTerminated += a => terminated = true;
            using var reader = article.CreateReader();

            Assert.Equal(2, reader.GetNewComments().Count);
            Assert.True(terminated);
            Assert.True(article.IsOverflow);
        }

        [Fact]
        public void ShitarabaRawmodeGivesComments()
        {
            // This board's data is written in EUC-JP, not Shift JIS, and must decode the same way.
            Site.Dat("jbbs.shitaraba.net", "game/12345", "1765000000", Site.EucJp, Site.Line("名無し", "したらば一", "したらばスレ"), Site.Line("名無し", "したらば二"));
            using var reader = Site.Article("http://jbbs.shitaraba.net/bbs/read.cgi/game/12345/1765000000/").CreateReader();

            var comments = reader.GetNewComments();
            Assert.Equal(new[] { "1 したらば一", "2 したらば二" }, comments.Select(c => c.Number + " " + c.Body[0]));
        }

        [Fact]
        public void DemonstrationReaderMakesNewCommentsAsTimePasses()
        {
            // The demonstration board needs no stored data. Comments are produced over time,
            // numbered from 1 with no gaps, and later reads give only higher numbers.
            using var reader = Site.Article("http://demo.commentview.example/demo1/1").CreateReader();
            Thread.Sleep(2300);
            var first = reader.GetNewComments();
            Assert.Equal(Enumerable.Range(1, first.Count), first.Select(c => c.Number));
            Assert.NotEmpty(first);
            Thread.Sleep(1300);
            Assert.All(reader.GetNewComments(), c => Assert.True(c.Number > first.Count));
        }

        /// <summary>
        /// Polls every 100 ms until at least count comments have arrived or Timeout has passed. It
        /// can return fewer than count on timeout, or more if a read brings several at once.
        /// </summary>
        static List<Comment> ReadUntil(ArticleReader reader, int count)
        {
            var comments = new List<Comment>();
            // The sleep sits in the loop's step clause, so the first read happens at once and the
            // wait comes between reads.
            for (var start = DateTime.UtcNow; comments.Count < count && DateTime.UtcNow - start < Timeout; Thread.Sleep(100))
                comments.AddRange(reader.GetNewComments());
            return comments;
        }

        [Fact]
        public void NicoVideoChatLinesBecomeComments()
        {
            var article = Site.Article("http://nicovideo.jp/jk/jk1/live");
            using var reader = article.CreateReader();

            // The chat file starts with two lines. Appending a third chat element with user_id u3
            // must surface as one new comment whose extracted Author is that user id.
            Assert.Equal(new[] { "始まった", "きたー" }, ReadUntil(reader, 2).Select(c => c.Body[0]));
            File.AppendAllText(Site.Path("jk.nicovideo.jp/chat/jk1"), "<chat thread=\"jk1\" no=\"3\" date=\"1765500009\" user_id=\"u3\">わこつ</chat>\n");
            var added = Assert.Single(ReadUntil(reader, 1));
            Assert.Equal("わこつ", added.Body[0]);
            Assert.Equal("u3", article.Service.ExtractCommectContents(article.Key, added).Author);
        }

        [Fact]
        public void SavedDatStreamIsReadThroughItsService()
        {
            // The service is looked up by domain, and the stream is read without any URL or
            // article.
            var service = Service.Services.Single(s => s.Domain == "vip2ch.com");
            var saved = new MemoryStream(Site.ShiftJis.GetBytes(Site.Line("保存", "一", "保存スレ") + Site.Line("保存", "二")));
            using var reader = service.CreateArticleReader(saved);

            var comments = reader.GetNewComments();
            Assert.Equal(new[] { "1 一", "2 二" }, comments.Select(c => c.Number + " " + c.Body[0]));
            // Comments from a stream are flagged as coming from a local stream. The second read is
            // empty because the stream has already been consumed.
            Assert.All(comments, c => Assert.True(c.Type.FromLocalStream()));
            Assert.Empty(reader.GetNewComments());
        }

        [Fact]
        public void CommentContentsComeFromTheLineAndBuildBack()
        {
            var service = Service.Services.Single(s => s.Domain == "2ch.sc");
            var key = ArticleKey.Parse("http://2ch.sc/news4vip/1");
            // Trip is wrapped in </b>…<b> after the name. The date field also carries an ID and a
            // BE value, which are split into Hash and BeId.
            var line = "名無し </b>◆Trip1234 <b><>sage<>2025/12/07(日) 18:33:20.50 ID:Zx9yWv8u0 BE:12345-2BP(1000)<> 本文 <>";
            var contents = service.ExtractCommectContents(key, NichannelUtil.ParseCommentLine(DateTime.UtcNow, 1, line, CommentType.WebServer, true, false));

            Assert.Equal(("名無し", "◆Trip1234", "sage", "Zx9yWv8u0", "12345-2BP(1000)"), (contents.Author, contents.Trip, contents.Mail, contents.Hash, contents.BeId));
            // The local time 18:33:20.50 is read as UTC+9, so it becomes 09:33:20.500 UTC.
            Assert.Equal(new DateTime(2025, 12, 7, 9, 33, 20, 500, DateTimeKind.Utc), contents.Time);

            // Builds raw comment data back from the extracted fields and extracts again. Author,
            // trip, mail, hash and time must survive the round trip unchanged.
            var data = service.BuildCommentData(1, contents.Time.Value, contents.Body, contents.Author, contents.Trip, contents.Mail, contents.Hash);
            var rebuilt = service.ExtractCommectContents(key, new Comment(1, contents.Time.Value, contents.Body, data, CommentType.Written));
            Assert.Equal((contents.Author, contents.Trip, contents.Mail, contents.Hash, contents.Time), (rebuilt.Author, rebuilt.Trip, rebuilt.Mail, rebuilt.Hash, rebuilt.Time));
        }

        [Fact]
        public void PostGoesThroughTheConfirmationAndReadsBack()
        {
            Site.Dat("viper.2ch.sc", "news4vip", "1765000003", Site.ShiftJis, Site.Line("名無し", "一", "書くスレ"));
            var url = "http://viper.2ch.sc/test/read.cgi/news4vip/1765000003/";
            var article = Site.Article(url);
            using var reader = article.CreateReader();
            // Reading once first means the later read after posting returns only the posted
            // comment.
            reader.GetNewComments();

            var session = article.Service.CreatePostingSession(article.Desc, "テスター", "sage", new[] { "書いた", "二行目" });
            // The first PostMessage returns the confirmation page and the second completes the
            // post. The same session object must be used for both calls.
            Assert.Contains("書き込み確認", session.PostMessage(null, Timeout, null));
            Assert.Contains("書きこみました", session.PostMessage(null, Timeout, null));

            var posted = Assert.Single(reader.GetNewComments());
            Assert.Equal(new[] { "書いた", "二行目" }, posted.Body);
            var contents = article.Service.ExtractCommectContents(article.Key, posted);
            Assert.Equal(("テスター", "sage"), (contents.Author, contents.Mail));
        }

        [Fact]
        public void ShitarabaPostIsWrittenAndReadsBack()
        {
            Site.Dat("jbbs.shitaraba.net", "game/12345", "1765000001", Site.EucJp, Site.Line("名無し", "一", "書くスレ"));
            var article = Site.Article("http://jbbs.shitaraba.net/bbs/read.cgi/game/12345/1765000001/");
            using var reader = article.CreateReader();
            reader.GetNewComments();

            // Here a single PostMessage completes the post, with no confirmation step. The new
            // comment is number 2, after the one planted line.
            var session = article.Service.CreatePostingSession(article.Desc, "テスター", "", new[] { "したらばに書いた" });
            Assert.Contains("書きこみました", session.PostMessage(null, Timeout, null));
            var posted = Assert.Single(reader.GetNewComments());
            Assert.Equal((2, "したらばに書いた"), (posted.Number, posted.Body[0]));
        }

        [Fact]
        public void SignInReadsThroughOfflaw()
        {
            Site.Dat("viper.2ch.sc", "news4vip", "1765000005", Site.ShiftJis, Site.Line("名無し", "会員", "会員スレ"));
            try
            {
                // A wrong password leaves Authorized false and a right one sets it. With UseToRead
                // on, threads are fetched through the signed-in route.
                MoritapoUtil.UpdateSessionId("tester", "wrong");
                Assert.False(MoritapoUtil.Authorized);
                MoritapoUtil.UpdateSessionId("tester", "secret");
                Assert.True(MoritapoUtil.Authorized);
                MoritapoUtil.UseToRead = true;

                using var reader = Site.Article("http://viper.2ch.sc/test/read.cgi/news4vip/1765000005/").CreateReader();
                Assert.Equal("会員", Assert.Single(reader.GetNewComments()).Body[0]);
            }
            finally
            {
                // Signed-in state is static, so it is reset here to keep it from leaking into
                // other tests.
                MoritapoUtil.UseToRead = false;
                MoritapoUtil.UpdateSessionId("tester", "wrong");
            }
        }

        [Fact]
        public void RecorderWritesTheThreadAndThenOnlyNewComments()
        {
            // The author is stored HTML-escaped as "&amp;". Reading the recorded file back must
            // give the decoded "なな & し".
            var dat = Site.Dat("viper.2ch.sc", "news4vip", "1765000006", Site.ShiftJis, Site.Line("なな &amp; し", "一", "録画スレ"), Site.Line("名無し", "二"));
            var article = Site.Article("http://viper.2ch.sc/test/read.cgi/news4vip/1765000006/");
            // The title is set explicitly because the recorder writes it into the first line's
            // last field, as checked by EndsWith("<>録画スレ").
            article.Title = "録画スレ";
            using var reader = article.CreateReader();
            var read = reader.GetNewComments();
            var recorder = new DatRecorder(BoardKey.Parse("http://2ch.sc/news4vip"), DateTime.UtcNow);
            try
            {
                recorder.Record(article);
                var file = Directory.GetFiles(DatRecorder.SaveDirectory, "1765000006.dat", SearchOption.AllDirectories).Single();
                var lines = File.ReadAllLines(file, Site.ShiftJis);
                Assert.Equal(2, lines.Length);
                Assert.EndsWith("<>録画スレ", lines[0]);
                using (var back = article.Service.CreateArticleReader(File.OpenRead(file)))
                {
                    var comments = back.GetNewComments();
                    // Read-back comments keep the same times and first body lines as the live
                    // read.
                    Assert.Equal(read.Select(c => (c.Time, c.Body[0])), comments.Select(c => (c.Time, c.Body[0])));
                    Assert.Equal("なな & し", article.Service.ExtractCommectContents(article.Key, comments[0]).Author);
                }

                File.AppendAllText(dat, Site.Line("名無し", "三"), Site.ShiftJis);
                reader.GetNewComments();
                // A second Record after a new comment appends only that comment. The first two
                // lines stay byte-for-byte equal, and one new line containing "三" follows them.
                recorder.Record(article);
                var after = File.ReadAllLines(file, Site.ShiftJis);
                Assert.Equal(lines, after.Take(2));
                Assert.Contains("三", Assert.Single(after.Skip(2)));
            }
            finally
            {
                // Removes everything the recorder wrote, even if an assertion failed.
                Directory.Delete(DatRecorder.SaveDirectory, true);
            }
        }

        [Fact]
        public void ReplayGivesTheSetsCommentsAsPlayTimePasses()
        {
            var origin = DateTime.UtcNow;
            // Two comments, numbered 1 and 2, scheduled 1 s and 3 s after origin. Author, trip and
            // mail are null, and the time is repeated as the contents' time.
            var set = new[] { origin.AddSeconds(1), origin.AddSeconds(3) }.Select((time, i) =>
                new CommentContents(new Comment(i + 1, time, new[] { "再生" + (i + 1) }, null, CommentType.Written), null, null, null, time)).ToArray();
            // Registering returns the URL that opens the set through DatService. The one-minute
            // TimeSpan is passed along with the origin.
            var url = DatService.RegisterDataSet(set, origin, TimeSpan.FromMinutes(1));

            var article = Site.Article(url.ToString());
            Assert.IsType<DatService>(article.Service);
            using (var reader = article.CreateReader())
            {
                // At 0 s neither comment is due. After about 2 s only comment 1 is due, and after
                // about 4 s comment 2 follows alone.
                Assert.Empty(reader.GetNewComments());
                Thread.Sleep(2000);
                Assert.Equal("再生1", Assert.Single(reader.GetNewComments()).Body[0]);
                Thread.Sleep(2000);
                Assert.Equal("再生2", Assert.Single(reader.GetNewComments()).Body[0]);
            }
            // Once released, the set can no longer be found: GetDataSet throws
            // KeyNotFoundException.
            DatService.ReleaseDataSet(url);
            Assert.Throws<KeyNotFoundException>(() => DatService.GetDataSet(url));
        }

        /// <summary>
        /// Exposes the protected DoClean so the test can trigger age-based removal and see how many
        /// entries it dropped.
        /// </summary>
        sealed class AgedList : CacheList<string>
        {
            public AgedList(TimeSpan duration) : base(duration, "aged") { }
            public int Clean() { return DoClean(); }
        }

        [Fact]
        public void CoreHelpersKeepTheirContracts()
        {
            var now = DateTime.UtcNow;
            // Capacity 2 keeps the two newest entries by timestamp, listed newest first. "old" is
            // pushed out when "new" arrives.
            var bySize = new CacheList<string>(2, "sized");
            bySize.Add("old", now.AddMinutes(-2));
            bySize.Add("mid", now.AddMinutes(-1));
            bySize.Add("new", now);
            Assert.Equal(new[] { "new", "mid" }, bySize.ToArray());
            // An entry older than everything held is added and then removed. Either way, the list
            // stays "new", "mid".
            bySize.Add("ancient", now.AddMinutes(-3));
            bySize.Remove("ancient");
            Assert.Equal(new[] { "new", "mid" }, bySize.ToArray());
            var byAge = new AgedList(TimeSpan.FromMinutes(1));
            byAge.Add("stale", now.AddMinutes(-5));
            byAge.Add("fresh", now);
            // With a one-minute age limit, the entry five minutes old is the only one removed, so
            // Clean returns 1.
            Assert.Equal(1, byAge.Clean());
            Assert.Equal(new[] { "fresh" }, byAge.ToArray());

            // 0xFF's top five bits give 31, which is 'V'. The three leftover bits 111 become the
            // final digit '7', taken as the plain value 7 rather than shifted left.
            Assert.Equal("V7", Base32.ToBase32HexString(new byte[] { 0xFF }));
            var bytes = new byte[] { 1, 2, 3, 250, 0, 77, 128 };
            // Includes 0, 128 and 250 so the round trip covers zero and high-bit bytes. Seven
            // bytes leave a partial final group.
            Assert.Equal(bytes, Base32.FromBase32HexString(Base32.ToBase32HexString(bytes)));

            var dictionary = new SerializableDictionary<string, int> { ["a"] = 1, ["b"] = 2 };
            var serializer = new XmlSerializer(typeof(SerializableDictionary<string, int>));
            var xml = new StringWriter();
            serializer.Serialize(xml, dictionary);
            var back = (SerializableDictionary<string, int>)serializer.Deserialize(new StringReader(xml.ToString()));
            // Both sides are ordered by key, so the comparison does not depend on the dictionary's
            // enumeration order after XML deserialisation.
            Assert.Equal(dictionary.OrderBy(p => p.Key), back.OrderBy(p => p.Key));
        }

        [Fact]
        public void RecommendedMenuUrlReplacesTheMenuUrlOnce()
        {
            var before = NichannelUtil.BoardMenuUrl;
            try
            {
                // UpdateBoardMenuUrl returns true only when it changes the stored URL. Passing the
                // same URL again, or a blank string, returns false and leaves it unchanged.
                Assert.True(NichannelUtil.UpdateBoardMenuUrl("https://menu.example/bbsmenu2.html"));
                Assert.Equal("https://menu.example/bbsmenu2.html", NichannelUtil.BoardMenuUrl);
                Assert.False(NichannelUtil.UpdateBoardMenuUrl("https://menu.example/bbsmenu2.html"));
                Assert.False(NichannelUtil.UpdateBoardMenuUrl(" "));
            }
            finally
            {
                // The menu URL is static and is restored so other tests see the original value.
                NichannelUtil.BoardMenuUrl = before;
            }
        }
    }
}
