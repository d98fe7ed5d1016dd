/*
 * Writes articles' comments to per-article .dat files under a RecDat folder beside the
 * application, with one folder per recorder named from its timestamp and board name. Record
 * appends only comments numbered above the last one it wrote for that article, tracked in
 * recordLogs under a lock, and its first call for an article deletes any older file of that name.
 * BuildLine renders each comment as one Shift_JIS line of HTML-encoded fields separated by "<>",
 * and the line for comment 1 ends with the title.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;


namespace Ixrodor.Providers
{
    public class DatRecorder
    {
        public static string SaveDirectory
        {
            // Recomputed from the application base directory on each access.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RecDat"); }
        }

        private readonly string storePath;
        /// <summary>
        /// Highest comment number written per article; an article missing here has not been
        /// recorded by this instance yet.
        /// </summary>
        private readonly Dictionary<ArticleKey, int> recordLogs = new Dictionary<ArticleKey, int>();

        public DatRecorder(BoardKey boardKey, DateTime timestamp)
        {
            // Date, the current culture's day-of-week abbreviation and time to the second, then a
            // hyphen and the board name.
            string dirName = string.Format("{0:yyyyMMdd(ddd)HHmmss}-{1}", timestamp, boardKey.Name);
            storePath = Path.Combine(SaveDirectory, dirName);
            // Creation errors are swallowed; the later appends then throw
            // DirectoryNotFoundException, an IOException, and Record stops at that comment.
            if (!Directory.Exists(storePath))
            {
                try
                {
                    Directory.CreateDirectory(storePath);
                }
                catch (IOException)
                {
                }
                catch (Exception)
                {
                }
            }
        }

        public void Record(Article article)
        {
            string destFile = Path.Combine(storePath, article.Key.Name + ".dat");

            // The lock keeps concurrent calls from interleaving lines or moving the stored count
            // backwards.
            lock (recordLogs)
            {
                // On the first record of an article, the count starts at 0 and an old file is
                // deleted so the file is rebuilt from comment 1; if the delete fails, new lines
                // are appended to the old file.
                if (!recordLogs.ContainsKey(article.Key))
                {
                    recordLogs[article.Key] = 0;
                    if (File.Exists(destFile))
                    {
                        try
                        {
                            File.Delete(destFile);
                        }
                        catch (IOException)
                        {
                        }
                    }
                }

                int n;
                // Example: with 5 recorded and LastCommentNumber 8, comments 6, 7 and 8 are
                // written unless a gap or failed write stops the walk.
                for (n = recordLogs[article.Key] + 1; n <= article.LastCommentNumber; n++)
                {
                    Comment comment = article.FindComment(n);
                    // A missing comment ends the walk so numbers in the file stay contiguous; it
                    // is tried again on the next call.
                    if (comment == null)
                        break;

                    CommentContents contents = article.Service.ExtractCommectContents(article.Key, comment);

                    var line = new StringBuilder();
                    BuildLine(line, contents);

                    if (comment.Number == 1)
                        line.Append(HttpUtility.HtmlEncode(article.OriginalTitle));

                    // A bare "\n" ends every line, whatever the platform.
                    line.Append("\n");

                    try
                    {
                        File.AppendAllText(destFile, line.ToString(), encoding);
                    }
                    catch (IOException)
                    {
                        // The comment is tried again by the next Record.
                        break;
                    }
                }

                // Records the last number actually written; after a gap or a failed write at n,
                // this is n-1.
                recordLogs[article.Key] = n - 1;
            }
        }

        private static readonly CultureInfo ja_JP = CultureInfo.GetCultureInfo("ja-JP");
        /// <summary>
        /// Every line is written in Shift_JIS.
        /// </summary>
        private static readonly Encoding encoding = Encoding.GetEncoding("Shift_JIS");
        /// <summary>
        /// Fields in order: name with trip, mail, date with ID and BE, body, then an empty slot
        /// that Record fills with the title for comment 1.
        /// </summary>
        private static void BuildLine(StringBuilder buf, CommentContents contents)
        {
            // 偽装文代わりに名前欄だけ
            buf.AppendFormat("{0}", HttpUtility.HtmlEncode(contents.Author));
            // トリップ名
            if (!string.IsNullOrEmpty(contents.Trip))
                buf.AppendFormat(" </b>{0} <b>", HttpUtility.HtmlEncode(contents.Trip));
            // フィールド区切りだけは加工しない
            buf.Append("<>");
            // メール欄
            buf.AppendFormat("{0}<>", HttpUtility.HtmlEncode(contents.Mail));
            // 投稿日時
            if (contents.Time != null)
            {
                // The boards' UTC+9 is written, the reverse of ParseTimestamp's -9h conversion.
                DateTime timestamp = contents.Time.Value.AddHours(9);
                // Date and time use invariant formats, with "ff" keeping hundredths of a second;
                // only the weekday name comes from ja-JP.
                string sDate = timestamp.ToInvariantString("yyyy/MM/dd");
                string sTime = timestamp.ToInvariantString("HH:mm:ss.ff");
                string sDOW = timestamp.ToString("ddd", ja_JP);
                buf.AppendFormat("{0}({1}) {2}", sDate, sDOW, sTime);
            }
            // ホストID
            if (!string.IsNullOrEmpty(contents.Hash))
                buf.AppendFormat(" ID:{0}", HttpUtility.HtmlEncode(contents.Hash));
            if (!string.IsNullOrEmpty(contents.BeId))
                buf.AppendFormat(" BE:{0}", HttpUtility.HtmlEncode(contents.BeId));
            // フィールド区切りだけは加工しない
            buf.Append("<> ");
            //本文
            foreach (string seg in contents.Body)
            {
                // Body segments are joined with " <br> ", the file's line-break marker.
                buf.Append(HttpUtility.HtmlEncode(seg));
                buf.Append(" <br> ");
            }
            // Removes the trailing " <br> " (6 chars), which an empty Body has not written.
            if (contents.Body.Length > 0)
                buf.Length -= 6;
            // 改行文字の禁止
            buf.Append(" <>");
        }
    }
}
