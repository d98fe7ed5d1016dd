/*
 * Tests fix the rules that the jobs depend on by driving each public entry point with a small
 * input and checking the exact result. Several tests change what a board or thread serves by
 * writing or moving files through Site between calls, so each call sees the edited data. Small
 * nested subclasses fill in the abstract hooks with fixed results or exceptions, so one behaviour
 * of the base class can be isolated. Calls that might block run inside Task.Run with a bounded
 * Wait, so a deadlock fails the test instead of stalling the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixrodor.Providers;
using Xunit;

namespace Ixrodor.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void CommentRangeTakesOpenSingleAndRangedParts()
        {
            var list = new SortedList<int, string> { { 1, "a" }, { 3, "c" }, { 5, "e" } };
            // An end of -1 is open-ended: from 3 onward the list holds c and e.
            Assert.Equal(new[] { "c", "e" }, new CommentRange(3, -1).TakeFrom(list));
            Assert.Equal(new[] { "c" }, new CommentRange(3).TakeFrom(list));
            // A single missing number yields nothing unless gaps are requested, and then a null
            // stands for the absent comment.
            Assert.Empty(new CommentRange(2).TakeFrom(list));
            Assert.Equal(new string[] { null }, new CommentRange(2).TakeFrom(list, true));
            Assert.Equal(new[] { "c" }, new CommentRange(2, 4).TakeFrom(list));
            // With gaps requested, the missing 2 between a and c is filled with null.
            Assert.Equal(new[] { "a", null, "c" }, new CommentRange(1, 3).TakeFrom(list, true));
            // A reversed range yields nothing, and so does a range lying wholly past the last key.
            Assert.Empty(new CommentRange(4, 2).TakeFrom(list));
            Assert.Empty(new CommentRange(6, 8).TakeFrom(list));
        }

        /// <summary>
        /// Only the name in the URL sets the article apart; every other field is null or zero.
        /// </summary>
        static ArticleInfo Info(string name)
        {
            var key = ArticleKey.Parse("http://board.example/b/" + name);
            return new ArticleInfo(null, new ArticleDesc(key, key.PermanentUrl), name, 0, null);
        }

        [Fact]
        public void RankingSortsArticlesByTheirMoves()
        {
            ArticleInfo a = Info("a"), b = Info("b"), c = Info("c"), d = Info("d");
            var ranking = new ArticleRanking();
            // Each return value counts the articles whose status changed: two new ones here; then
            // a dropped, b rising and c coming make three.
            Assert.Equal(2, ranking.Update(new[] { a, b }));

            Assert.Equal(3, ranking.Update(new[] { b, c }));
            // b moved from second to first place, a vanished and c is new.
            Assert.Equal(b, Assert.Single(ranking.RisingArticles));
            Assert.Equal(a, Assert.Single(ranking.DroppedArticles));
            Assert.Equal(c, Assert.Single(ranking.ComingArticles));

            // d enters on top and pushes b and c down one place each, so both are descending,
            // listed in their new order.
            Assert.Equal(3, ranking.Update(new[] { d, b, c }));
            Assert.Equal(new[] { b, c }, ranking.DescentArticles);
            // The same list again moves nothing, so the count is 0 and all three are stable.
            Assert.Equal(0, ranking.Update(new[] { d, b, c }));
            Assert.Equal(3, ranking.StableArticles.Length);
        }

        static Comment Written(int number, string body)
        {
            return new Comment(number, DateTime.UtcNow, new[] { body }, null, CommentType.Written);
        }

        [Fact]
        public void RegisterCommentKeepsTheFirstAndRaisesEventsOutsideItsLock()
        {
            var key = ArticleKey.Parse("http://board.example/b/1");
            var article = new Article(null, new ArticleDesc(key, key.PermanentUrl));
            var arrived = new List<int>();
            var different = new List<int>();
            var lastUpdates = 0;
            // The handler reads the comments from another thread and waits two seconds, so it
            // fails if the event is raised while the article still holds its lock.
            article.OnNewCommentArrived += (a, comment) =>
            {
                arrived.Add(comment.Number);
                Assert.True(Task.Run(() => article.GetComments(new CommentRange(1, -1))).Wait(2000));
            };
            article.OnDifferentCommentArrived += (a, comment) => different.Add(comment.Number);
            article.OnUpdatedLastCommentNumber += a => lastUpdates++;

            Assert.True(article.RegisterComment(new[] { Written(1, "a"), Written(3, "c") }));
            // An identical repeat of comment 1 returns false and raises no event.
            Assert.False(article.RegisterComment(Written(1, "a")));
            // Comment 2 fills the gap, so arrivals read 1, 3, 2 rather than numeric order.
            Assert.True(article.RegisterComment(Written(2, "b")));
            // A different body for 3 still returns true and raises the different-comment event,
            // but FindComment keeps the first body "c".
            Assert.True(article.RegisterComment(Written(3, "changed")));

            Assert.Equal(new[] { 1, 3, 2 }, arrived);
            Assert.Equal(new[] { 3 }, different);
            Assert.Equal("c", article.FindComment(3).Body[0]);
            Assert.Equal(3, article.LastCommentNumber);
            // The last number reached 3 in the first batch; filling 2 or changing 3 does not raise
            // it again.
            Assert.Equal(1, lastUpdates);
            Assert.False(article.IsTerminated);

            // A batch mixing a new 4 and a changed 3 raises both events, and the last number moves
            // once more.
            Assert.True(article.RegisterComment(new[] { Written(4, "d"), Written(3, "changed") }));
            Assert.Equal(new[] { 1, 3, 2, 4 }, arrived);
            Assert.Equal(new[] { 3, 3 }, different);
            Assert.Equal(2, lastUpdates);
        }

        [Fact]
        public void CommentsPerMinuteComeFromTwoCountsOrFromTheThreadsAge()
        {
            var dat = Site.Dat("viper.2ch.sc", "cpm", "1765000020", Site.ShiftJis, Site.Line("名無し", "一", "勢いスレ"), Site.Line("名無し", "二"));
            var service = Service.ParseUrl("http://viper.2ch.sc/cpm/", out var bdesc, out _);
            var board = service.GetBoard(bdesc.Value);
            // Before any snapshot there is nothing to measure, so the result is null.
            Assert.Null(board.GetCpmForEachArticles());

            board.CreateSnapshot();
            // The thread key is read as Unix seconds, giving the thread's age at the snapshot.
            var age = board.GetSnapshot(0).Timestamp - new DateTime(1970, 1, 1).AddSeconds(1765000020);
            // With one snapshot the rate is comments over age: two comments at an age of 40
            // minutes give 0.05, checked to six places.
            Assert.Equal(2 / age.TotalMinutes, board.GetCpmForEachArticles().Single().Value.Value, 6);

            // Three more comments bring the count from 2 to 5.
            File.AppendAllText(dat, Site.Line("名無し", "三") + Site.Line("名無し", "四") + Site.Line("名無し", "五"), Site.ShiftJis);
            board.CreateSnapshot();
            var interval = board.GetSnapshot(0).Timestamp - board.GetSnapshot(1).Timestamp;
            // With two snapshots the rate uses their difference: 5 minus 2 is 3 comments over the
            // minutes between snapshot 0, the newest, and snapshot 1.
            Assert.Equal(3 / interval.TotalMinutes, board.GetCpmForEachArticles().Single().Value.Value, 6);
        }

        [Fact]
        public void HostEntriesMatchByLeadingDotOrByDomain()
        {
            Assert.Equal("2ch.sc", Service.ParseUrl("http://viper.2ch.sc/b/", out _, out _).Domain);
            Assert.Null(Service.ParseUrl("http://2ch.sc/b/", out _, out _));
            Assert.Equal("super2ch.net", Service.ParseUrl("http://super2ch.net/b/", out _, out _).Domain);
            Assert.Equal("super2ch.net", Service.ParseUrl("http://www.super2ch.net/b/", out _, out _).Domain);
            Assert.Null(Service.ParseUrl("http://notsuper2ch.net/b/", out _, out _));
        }

        [Fact]
        public void DescsAndKeysAreNormalised()
        {
            // Board URLs gain a trailing slash, article URLs lose one, and keys parsed either way
            // are equal.
            Assert.Equal("http://board.example/b/", BoardDesc.ParseWebEntityUrl("http://board.example/b").ToString());
            Assert.Equal("http://board.example/b/1", ArticleDesc.ParseWebEntityUrl("http://board.example/b/1/").ToString());
            Assert.Equal(ArticleKey.Parse("http://board.example/b/1"), ArticleKey.Parse("http://board.example/b/1/"));

            var service = Service.Services.Single(s => s.Domain == "2ch.sc");
            // A key built from a file name drops the ".dat" extension, so it equals the parsed key
            // and its Name is "123".
            var key = new ArticleKey(service, "news", "123.dat");
            Assert.Equal(ArticleKey.Parse("http://2ch.sc/news/123"), key);
            Assert.Equal(("123", "news"), (key.Name, key.BoardName));
            Assert.Equal(BoardKey.Parse("http://2ch.sc/news/"), new BoardKey(service, "news"));
        }

        [Fact]
        public void NichannelLinesNamesAnchorsAndTitlesAreParsed()
        {
            var response = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Fields split on "<>": name, mail, date and ID, body, title; the body splits on <br>,
            // is trimmed and has entities decoded.
            var comment = NichannelUtil.ParseCommentLine(response, 5, "名無し<>sage<>2025/12/06(土) 14:46:40.12 ID:Ab3<> 一行目 <br> &gt;&gt;1 二行目 <>題", CommentType.WebServer, false, false);
            // The written clock time is nine hours ahead of the expected UTC value, and the
            // fraction .12 becomes 120 ms.
            Assert.Equal(new DateTime(2025, 12, 6, 5, 46, 40, 120, DateTimeKind.Utc), comment.Time);
            Assert.Equal(new[] { "一行目", ">>1 二行目" }, comment.Body);
            Assert.Equal(CommentType.Written | CommentType.WebServer | CommentType.FirstRetrieve, comment.Type);
            // A date field that holds no date falls back to the response time.
            Assert.Equal(response, NichannelUtil.ParseCommentLine(response, 6, "名無し<><>あぼーん<> 消 <>", CommentType.WebServer, true, false).Time);
            // A line with too few fields gives null.
            Assert.Null(NichannelUtil.ParseCommentLine(response, 7, "壊れた<>行", CommentType.WebServer, true, false));

            // The number, body text and last flag decide the type: 1001 with the over-limit body
            // ends the thread, and 1000 ends it only when the flag is true.
            Assert.True(NichannelUtil.CheckCommentType(1001, "", "", "Over 1000 Thread", false).IsEndOfArticle());
            Assert.True(NichannelUtil.CheckCommentType(8, "", "", "あぼーん", false).IsDeleted());
            Assert.True(NichannelUtil.CheckCommentType(1000, "", "", "", true).IsEndOfArticle());
            Assert.Equal(CommentType.Written, NichannelUtil.CheckCommentType(1000, "", "", "", false));

            // Bold tags are cut out of the name, the parenthesised part goes to Repl, and the
            // remaining pieces are joined with one space.
            var named = NichannelUtil.ExtractCommentContents(new Comment(1, response, new[] { "" }, new[] { "名無し </b>(ﾜｯﾁｮｲ 12ab)<b> さん", "", "" }, CommentType.Written));
            Assert.Equal(("名無し さん", "(ﾜｯﾁｮｲ 12ab)", ""), (named.Author, named.Repl, named.Trip));
            // Entities are decoded in the author and the mail, and the part marked with ◆ becomes
            // the trip.
            var tripped = NichannelUtil.ExtractCommentContents(new Comment(2, response, new[] { "" }, new[] { "なな&amp;し </b>◆Trip.1 <b>", "sage&amp;age", "" }, CommentType.Written));
            Assert.Equal(("なな&し", "◆Trip.1", "sage&age"), (tripped.Author, tripped.Trip, tripped.Mail));

            // Escaped and full-width anchors count too; "7-" is open-ended and prints as 7--1, and
            // the reversed 9-8 is dropped.
            Assert.Equal(new[] { "1", "3-5", "7--1" }, NichannelUtil.MatchAnchorRange("&gt;&gt;1 と >>3-5 と ＞＞7- と >>9-8").Select(r => r.ToString()));
            // Comma lists and chained anchors give one range per number.
            Assert.Equal(new[] { "1", "3", "1", "3" }, NichannelUtil.MatchAnchorRange(">>1,3 と >>1>>3").Select(r => r.ToString()));
            // The trailing bracket tag and the text after it are cut, along with trailing space.
            Assert.Equal("スレタイ", NichannelUtil.GetUserFriendlyTitle("スレタイ [無断転載禁止]©2ch.net "));
        }

        [Fact]
        public void PartialAnswerOffItsLineResetsTheReader()
        {
            var dat = Site.Dat("viper.2ch.sc", "news4vip", "1765000004", Site.ShiftJis, Site.Line("名無し", "一", "ずれるスレ"), Site.Line("名無し", "二"));
            using var reader = Site.Article("http://viper.2ch.sc/test/read.cgi/news4vip/1765000004/").CreateReader();
            Assert.Equal(2, reader.GetNewComments().Count);

            // One prepended character shifts the whole file, so the data the reader resumes from
            // no longer lines up.
            File.WriteAllText(dat, "X" + File.ReadAllText(dat, Site.ShiftJis), Site.ShiftJis);
            Assert.Throws<WebException>(() => reader.GetNewComments());
            // After the failure the reader starts over and returns comments 1 and 2 again.
            Assert.Equal(new[] { 1, 2 }, reader.GetNewComments().Select(c => c.Number));
        }

        sealed class Shot : Snapshot { }

        /// <summary>
        /// Both hooks hand back whatever Next and Error hold, so each call can be steered.
        /// </summary>
        sealed class Container : SnapshotContainer<Shot>
        {
            public Shot Next;
            public Exception Error;
            protected override void CreateSnapshotImpl(SnapshotHandler<Shot> handler) { handler(Next, Error); }
            protected override Shot CreateSnapshotImpl() { return Next; }
        }

        [Fact]
        public void SnapshotContainerStoresOnlyGoodResultsAndKeepsTen()
        {
            var container = new Container { Next = new Shot(), Error = new IOException() };
            Exception seen = null;
            container.CreateSnapshot((result, error) => seen = error);
            Assert.IsType<IOException>(seen);
            container.Next = null;
            container.Error = null;
            container.CreateSnapshot((result, error) => { });
            // Neither the failed call nor the null result was stored.
            Assert.False(container.HasSnapshot);

            // Eleven good snapshots leave ten, and index 0 is the newest.
            for (var i = 0; i < 11; i++)
            {
                container.Next = new Shot();
                container.CreateSnapshot();
            }
            Assert.Equal(10, container.SnapshotCount);
            Assert.Same(container.Next, container.LatestSnapshot);
            Assert.Same(container.Next, container.GetSnapshot(0));
        }

        /// <summary>
        /// The hook throws before it ever calls the handler.
        /// </summary>
        sealed class ThrowingProvider : Provider
        {
            public override string Title { get { return "throws"; } }
            protected override void CreateBoardMenuImpl(BoardMenuHandler handler) { throw new IOException(); }
        }

        sealed class ThrowingReader : ArticleReader
        {
            protected override void DisposeImpl() { }
            public override void Reset() { }
            public override void GetNewComments<T>(CommentArchiveHandler<T> handler, T state) { throw new IOException(); }
        }

        [Fact]
        public void BlockingCallsRethrowAnErrorThrownBeforeTheCallback()
        {
            // The blocking forms must rethrow such an error instead of waiting for a callback that
            // never comes; the bounded Wait turns a hang into a failure.
            Assert.True(Task.Run(() => Assert.Throws<IOException>(() => new ThrowingProvider().CreateBoardMenu())).Wait(TimeSpan.FromSeconds(10)));
            Assert.True(Task.Run(() => Assert.Throws<IOException>(() => new ThrowingReader().GetNewComments())).Wait(TimeSpan.FromSeconds(10)));
        }

        /// <summary>
        /// Polls every 100 ms for up to ten seconds and returns the first exception, or null if
        /// every call succeeded.
        /// </summary>
        static Exception Failure(ArticleReader reader)
        {
            for (var start = DateTime.UtcNow; DateTime.UtcNow - start < TimeSpan.FromSeconds(10); Thread.Sleep(100))
            {
                try { reader.GetNewComments(); }
                catch (Exception ex) { return ex; }
            }
            return null;
        }

        [Fact]
        public void NicoVideoReaderReportsWhatStopsIt()
        {
            // A channel with no data fails with a web error.
            using (var reader = Site.Article("http://nicovideo.jp/jk/jk9/live").CreateReader())
                Assert.IsType<WebException>(Failure(reader));
            // A date attribute that is not a number makes parsing fail with
            // InvalidOperationException.
            File.WriteAllText(Site.Path("jk.nicovideo.jp/chat/jk2"), "<chat thread=\"jk2\" no=\"1\" date=\"soon\">壊れた</chat>\n");
            using (var reader = Site.Article("http://nicovideo.jp/jk/jk2/live").CreateReader())
                Assert.IsType<InvalidOperationException>(Failure(reader));
        }

        [Fact]
        public void BoardMenuRethrowsTheHandlersError()
        {
            // A missing menu, or a board that does not exist, surfaces the request's WebException
            // to the caller.
            Assert.Throws<WebException>(() => Site.Provider("super2ch").CreateBoardMenu());
            var service = Service.ParseUrl("http://viper.2ch.sc/nothere/", out var bdesc, out _);
            Assert.Throws<WebException>(() => service.CreateArticleMenu(bdesc.Value));
            var channels = Site.Path("jk.nicovideo.jp/api/v2_app/getchannels");
            // With the channel list moved away, its request fails; finally puts the file back for
            // later tests.
            File.Move(channels, channels + ".away");
            try
            {
                Assert.True(Task.Run(() => Assert.Throws<WebException>(() => Site.Provider("nicovideo").CreateBoardMenu())).Wait(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                File.Move(channels + ".away", channels);
            }
        }
    }
}
