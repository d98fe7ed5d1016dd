/*
 * Holds a process-wide login session for an external login service and reports whether it may be
 * used for reading or posting. UpdateSessionId calls AcquireSessionId, which posts ID and password
 * as a form and reads a one-line reply of the form SESSION-ID=<agent>:<rest>. It returns the
 * decoded value and builds a user agent from the agent prefix. A refused or malformed reply yields
 * null for both, making Authorized false; errors while sending or getting the response propagate
 * instead.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Ixrodor.Net;

namespace Ixrodor.Providers
{
    public static class MoritapoUtil
    {
        private static string currentSessionId;
        private static string currentUserAgent;

        /// <summary>
        /// Independent switches, both off by default; either use also needs a session.
        /// </summary>
        public static bool UseToRead = false;
        public static bool UseToPost = false;

        public static bool Authorized
        {
            // Needs both a session id and a user agent.
            get { return DefaultSessionId != null && DefaultUserAgent != null; }
        }
        public static bool AuthorizedForReading
        {
            get { return Authorized && UseToRead; }
        }
        public static bool AuthorizedForPosting
        {
            get { return Authorized && UseToPost; }
        }

        public static string DefaultSessionId
        {
            get { return currentSessionId; }
        }
        public static string DefaultUserAgent
        {
            get { return currentUserAgent; }
        }

        public static void UpdateSessionId(string id, string password)
        {
            // A null result clears the session; if AcquireSessionId throws, both old values are
            // kept, as neither is assigned before the response is read.
            currentSessionId = AcquireSessionId(id, password, out currentUserAgent);
        }

        public static string AcquireSessionId(string id, string password, out string userAgent)
        {
            FormDataBuilder formData = new FormDataBuilder(Encoding.ASCII);
            formData.Append("ID", id);
            formData.Append("PW", password);

            HttpWebRequest req = NetUtility.CreateDefaultRequest("https://2chv.tora3.net/futen.cgi", false, true);
            req.Method = "POST";
            req.UserAgent = "User-Agent: DOLIB/1.00"; // みんなのTOOL用
            // The program name and version go in a custom header and are later appended to the
            // returned agent.
            var nichUA = "Ixrodor/" + AppVersion.ProgramVersion;
            req.Headers["X-2ch-UA"] = nichUA; // みんなのTOOL用
            // The form body is written and the stream closed before GetResponse.
            using (Stream st = req.GetRequestStream())
            {
                formData.WriteTo(st);
                st.Flush();
            }

            WebResponse resp = req.GetResponse();
            try
            {
                Stream sr = NetUtility.GetPlainStream(resp);
                byte[] buffer = new byte[2048];
                // Reads up to 2048 bytes, however many chunks they come in; the reply is expected
                // to fit in one line.
                int count = sr.ReadAtLeast(buffer, buffer.Length, false);
                // Decoded as ASCII, with trailing CR and LF removed.
                string line = Encoding.ASCII.GetString(buffer, 0, count).TrimEnd(new char[] { '\r', '\n' });
                // A reply without the prefix is thrown as ApplicationException, caught below,
                // logged, and turned into null.
                if (!line.StartsWith("SESSION-ID="))
                    throw new ApplicationException(line);

                line = HttpUtility.UrlDecode(line.Substring("SESSION-ID=".Length));

                // The text before the first colon is the agent; the whole decoded value, agent
                // included, is returned as the session id, so "A:xyz" gives agent "A" and session
                // "A:xyz".
                int r = line.IndexOf(':');
                if (r < 0)
                    throw new ApplicationException(line);

                string ua = line.Substring(0, r);
                // An agent of "ERROR" means the login was refused; null is returned without
                // logging.
                if (ua == "ERROR")
                {
                    userAgent = null;
                    return null;
                }

                Console.WriteLine("2ch UserAgent: {0}", ua);

                // For example, the prefix "Monazilla/1.00" becomes "Monazilla/1.00 (Ixrodor/x)".
                userAgent = ua + " (" + nichUA + ")";
                return line;
            }
            catch (Exception ex)
            {
                Console.WriteLine("2CHV: {0}", ex);
            }
            finally
            {
                // The response is closed on every path out of the try.
                resp.Close();
            }

            userAgent = null;
            return null;
        }
    }
}
