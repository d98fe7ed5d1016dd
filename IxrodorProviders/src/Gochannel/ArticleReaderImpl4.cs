/*
 * Downloads a whole dat file by running the system curl with response headers included, then
 * splits the output into status line, headers and body lines for the base class. Each call fetches
 * the full file, because skipCount is not used, and the base class drops lines it already
 * delivered. A failure to start curl, a nonzero exit code or empty output reaches the handler as
 * an exception with null contents. Otherwise the body lines and the Date header go to the handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Ixrodor.Providers.Gochannel
{
    class ArticleReaderImpl4 : DatArticleReader2
    {
        private static readonly string WIN_DIR = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        /// <summary>
        /// curl is taken from the Windows System32 folder, not from the search path.
        /// </summary>
        private static readonly string CURL = Path.Combine(WIN_DIR, "System32", "curl.exe");

        private readonly Uri url;
        private readonly string userAgent;
        private readonly Encoding encoding;

        public ArticleReaderImpl4(Uri datUrl, Encoding encoding, bool gzip = false, string userAgent = null)
        {
            this.url = datUrl;
            this.userAgent = userAgent;
            this.encoding = encoding;
        }

        protected override void DisposeImpl() { }
        protected override Encoding Encoding { get { return this.encoding; } }
        protected override void ResetReaderStatus()
        {
        }

        protected override void RetrieveData<T>(int skipCount, TextResponseHandler<T> handler, T state)
        {
            List<string> buf = new List<string>();

            try
            {
                // --show-headers makes curl print the status line and headers ahead of the body,
                // which the splitting below depends on. A null or empty user agent is passed as an
                // empty quoted argument.
                var psi = new ProcessStartInfo(CURL)
                {
                    Arguments = "--silent --show-headers -A " + QuoteArgument(userAgent) + " " + QuoteArgument(url?.ToString()),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };

                using (var p = new Process() { StartInfo = psi })
                {
                    p.OutputDataReceived += (sender, e) =>
                    {
                        if (e.Data == null) return;
                        buf.Add(e.Data);
                    };
                    // Standard error is read and discarded so that curl cannot stall on a full
                    // error pipe.
                    p.ErrorDataReceived += (sender, e) =>
                    {
                    };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // The parameterless wait also waits for the asynchronous output readers to
                    // finish, so buf is complete afterwards.
                    p.WaitForExit();

                    // The exit code is read before Close, which frees the process resources.
                    int exitCode = p.ExitCode;

                    try
                    {
                        p.Close();
                    }
                    catch
                    {
                    }

                    if (exitCode != 0)
                    {
                        throw new IOException("curl returned error code: " + exitCode.ToString());
                    }
                }
                if (buf.Count == 0) throw new IOException("No data received: " + url?.ToString());
            }
            catch (Exception ex)
            {
                handler(null, null, ex, state);
                return;
            }

            var responseCode = buf[0];
            // Headers run from the second line to the first empty line. Each is split at its first
            // colon only, so values containing colons stay whole; of a name given twice, the first
            // is kept.
            var responseHeaders = buf.Skip(1).TakeWhile(line => !string.IsNullOrEmpty(line)).Select(line => line.Split(new[] { ':' }, 2)).GroupBy(item => item[0].Trim(), StringComparer.InvariantCultureIgnoreCase).ToDictionary(group => group.Key, group => group.First()[1].Trim(), StringComparer.InvariantCultureIgnoreCase);
            // The body is everything after the first empty line, and it is empty if no such line
            // exists.
            string[] contents = buf.SkipWhile(line => !string.IsNullOrEmpty(line)).Skip(1).ToArray();
            var timestamp = responseHeaders.GetValueOr("Date");

            handler(contents, timestamp, null, state);
            return;
        }

        /// <summary>
        /// Quotes for the Windows command line, where backslashes are literal unless they precede a
        /// quote. A run of n backslashes before a quote becomes 2n+1, and a trailing run is doubled
        /// so the closing quote stays unescaped. For example, a\"b becomes "a\\\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value)) return "\"\"";

            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"') sb.Append('\\', backslashes * 2 + 1);
                else sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
