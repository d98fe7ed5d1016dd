/*
 * Replays a fixed, time-ordered array of comments against a movable play clock. While playing,
 * PlayTime is the current UTC time minus timeOffset; while paused, it is frozen at pauseTime minus
 * timeOffset. Play and Pause shift timeOffset so the clock resumes where it stopped, and the
 * PlayTime setter seeks by moving both the clock and readCount. GetNewComments emits every unread
 * comment whose time the clock has reached. Playback starts paused at playOrigin.
 */
using System;
using System.Collections.Generic;

namespace Ixrodor.Providers
{
  public class DatArticlePlayer : ArticleReader
  {
    private readonly Article article;

    private readonly DateTime origin;
    private readonly TimeSpan length;

    /// <summary>
    /// Must be sorted by Time, because the seek uses a binary search and emission stops at the
    /// first future comment.
    /// </summary>
    private readonly CommentContents[] comments;
    private int readCount;
    private AtomicDateTime pauseTime;
    private AtomicTimeSpan timeOffset;

    public DatArticlePlayer (Article article, CommentContents[] comments, DateTime playOrigin, TimeSpan playLength)
    {
      this.article = article;
      this.comments = comments;
      this.origin = playOrigin;
      this.length = playLength;
      // Setting timeOffset to now minus origin, and then pauseTime to now in Pause, makes PlayTime
      // equal playOrigin until Play is called.
      timeOffset = DateTime.UtcNow - playOrigin;
      Pause ();
    }

    protected override void DisposeImpl ()
    {
    }

    public bool Playing { get; private set; }

    public DateTime InitialTime { get { return origin; } }
    public TimeSpan PlayLength { get { return length; } }

    public DateTime PlayTime
    {
      get
      {
        if (Playing)
          return DateTime.UtcNow - timeOffset;
        return pauseTime - timeOffset;
      }
      set
      {
        if (Playing)
          timeOffset = DateTime.UtcNow - value;
        else
        {
          pauseTime = DateTime.UtcNow;
          timeOffset = pauseTime - value;
        }
        // readCount moves to the first comment not before the new time, or to a comment matching
        // it exactly. A backward seek therefore replays comments, and a forward seek skips the
        // earlier ones.
        var index = Array.BinarySearch (comments, 0, comments.Length, PlayTime, TimeComparer);
        if (index < 0)
        {
          index = ~index;
          readCount = index;
        }
        else
          readCount = index;
      }
    }

    static readonly System.Collections.IComparer TimeComparer = new _TimeComparer();
    class _TimeComparer : System.Collections.IComparer
    {
      public int Compare (object x, object y)
      {
        return ((CommentContents)x).Time.Value.CompareTo ((DateTime)y);
      }
    }

    public override void Reset ()
    {
      readCount = 0;
    }

    public void Play ()
    {
      if (Playing) return;
      // Adds the paused span to the offset. Paused at play time 12:00:30 for 10 s, playback
      // resumes at 12:00:30, not 12:00:40.
      timeOffset = timeOffset + (DateTime.UtcNow - pauseTime);
      Playing = true;
    }

    public void Pause ()
    {
      pauseTime = DateTime.UtcNow;
      Playing = false;
    }

    public override void GetNewComments<T> (CommentArchiveHandler<T> handler, T state)
    {
      var now = DateTime.UtcNow;
      var playTime = PlayTime;
      var newCommentsOfThisTime = new CommentArchive ()
      {
        RequestTime = now,
        ServerClockChanged = true,
        ServerTime = playTime,
        ResponseTime = now
      };
      // While paused nothing is emitted, but handler still gets an empty archive stamped with the
      // play time.
      if (Playing)
      {
        // comment.Time + offset > now is the same test as the comment's Time being later than
        // PlayTime.
        var offset = timeOffset.Value;

        while (readCount < comments.Length)
        {
          var comment = comments[readCount];
          // A comment is emitted once playing has reached its time.
          if (comment.Time + offset > now)
            break;
          newCommentsOfThisTime.Add (comment.Source);
          ++readCount;
        }
      }
      try
      {
        handler (newCommentsOfThisTime, null, state);
      }
      catch (Exception)
      {
      }
    }
  }
}
