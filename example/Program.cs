/*
 * With no argument, lists the plug-ins. Otherwise, the first argument is matched against provider
 * titles before it is treated as an address, so a title wins over an address with the same text.
 * An address goes to Service.ParseUrl, and the owning service then reads either the board's thread
 * list or, through one reader kept open for every pass, the thread's comments. The exit code is 0
 * on success and 1 when no service owns the address or the board gives no listing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Ixrodor;

// Usage: IxrodorExample [URL [reads] | provider title]
//   no argument   lists the providers and services
//   board URL     prints the board's threads
//   thread URL    prints the thread's comments, read `reads` times three seconds apart
//   title         prints that provider's board menu
static class Program
{
    static int Main(string[] args)
    {
        // Plug-ins are composed from lib*.dll in the current directory, where the program lies.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        if (args.Length == 0)
        {
            foreach (var provider in Provider.Providers)
                Console.WriteLine("provider  {0}", provider.Title);
            foreach (var service in Service.Services)
                Console.WriteLine("service   {0}", service.Domain);
            return 0;
        }

        // The title match is exact and case-sensitive.
        var found = Provider.Providers.FirstOrDefault(p => p.Title == args[0]);
        if (found != null)
        {
            foreach (var board in found.CreateBoardMenu())
                Console.WriteLine("[{0}] {1}  {2}", board.Group, board.Title, board.Desc.WebEntityUrl);
            return 0;
        }

        BoardDesc? bdesc;
        ArticleDesc? adesc;
        var owner = Service.ParseUrl(args[0], out bdesc, out adesc);
        if (owner == null)
        {
            Console.Error.WriteLine("No service or provider for {0}", args[0]);
            return 1;
        }

        if (adesc == null)
        {
            ArticleMenu menu = null;
            try
            {
                // If bdesc is null, reading Value throws inside this try, so that case also ends
                // in the failure message below.
                menu = owner.CreateArticleMenu(bdesc.Value);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            if (menu == null || !menu.HasResponse)
            {
                Console.Error.WriteLine("The board could not be read.");
                return 1;
            }
            foreach (var info in menu)
                Console.WriteLine("{0}  {1} ({2})", info.Desc.WebEntityUrl, info.Title, info.CommentCount);
            return 0;
        }

        var article = owner.GetArticle(adesc.Value);
        // A non-numeric second argument throws. Zero or less opens the reader but prints nothing.
        var reads = args.Length > 1 ? int.Parse(args[1]) : 1;
        using (var reader = article.CreateReader())
        {
            for (var i = 0; i < reads; i++)
            {
                if (i > 0) Thread.Sleep(3000);
                foreach (var comment in reader.GetNewComments())
                {
                    // contents may be null, which leaves the author column blank.
                    var contents = owner.ExtractCommectContents(article.Key, comment);
                    Console.WriteLine("{0} {1} {2:yyyy-MM-dd HH:mm:ss}", comment.Number, contents?.Author, comment.Time.ToLocalTime());
                    foreach (var line in comment.Body)
                        Console.WriteLine("    {0}", line);
                }
            }
        }
        return 0;
    }
}
