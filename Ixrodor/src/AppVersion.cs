/*
 * Once, on the class's first use, reads this assembly's version, the entry executable's local file
 * path and that path's directory, then writes all three to the console.
 */
using System;
using System.IO;
using System.Reflection;

namespace Ixrodor
{
    public class AppVersion
    {
        public static readonly System.Version ProgramVersion;
        public static readonly String AppPath;
        public static readonly String BasePath;

        static AppVersion()
        {
            ProgramVersion = typeof(AppVersion).Assembly.GetName().Version;
            Uri u;
            // If the location does not parse as an absolute URI, AppPath stays null, so BasePath
            // is also null.
            if (Uri.TryCreate(Assembly.GetEntryAssembly().Location, UriKind.Absolute, out u))
                AppPath = u.LocalPath;
            BasePath = Path.GetDirectoryName(AppPath);

            Console.WriteLine("Program Version : {0}", ProgramVersion);
            Console.WriteLine("Application Path: {0}", AppPath);
            Console.WriteLine("Base Path       : {0}", BasePath);
        }
    }
}
