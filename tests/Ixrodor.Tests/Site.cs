using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

// The providers share static state (the sign-in session, the subdomain table), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixrodor.Tests
{
    /// <summary>
    /// The sites as the stand-in serves them: STANDIN_ROOT is its copy of tests/data.
    /// </summary>
    static class Site
    {
        [ModuleInitializer]
        internal static void Start()
        {
            // As a program does: plug-ins come from lib*.dll in the current directory.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            _ = Service.Services;
        }

        public static readonly Encoding ShiftJis = Encoding.GetEncoding("Shift_JIS");
        public static readonly Encoding EucJp = Encoding.GetEncoding("euc-jp");

        public static string Path(string relative)
        {
            var root = Environment.GetEnvironmentVariable("STANDIN_ROOT") ?? throw new InvalidOperationException("Run the tests through stubs/standin.sh");
            return System.IO.Path.Combine(root, relative);
        }

        public static string Line(string name, string body, string title = "")
        {
            return name + "<>sage<>2025/12/06(土) 14:46:40.12 ID:Ab3dEf9h0<> " + body + " <>" + title + "\n";
        }

        /// <summary>
        /// Writes a thread's .dat on a board of the stand-in, in the site's charset.
        /// </summary>
        public static string Dat(string host, string board, string key, Encoding encoding, params string[] lines)
        {
            var file = Path(host + "/" + board + "/dat/" + key + ".dat");
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, string.Concat(lines), encoding);
            return file;
        }

        public static Provider Provider(string title)
        {
            return Ixrodor.Provider.Providers.Single(p => p.Title == title);
        }

        public static Article Article(string url)
        {
            var service = Service.ParseUrl(url, out _, out var adesc);
            return service.GetArticle(adesc.Value);
        }
    }
}
