/*
 * Reads bookmarks from boardlist.xml in the current working directory and offers them as a board
 * menu through a provider exported for MEF under the title Bookmarks. BoardList.Read deserializes
 * title/url pairs, and CreateBoardMenuImpl resolves each url through Service.ParseUrl before
 * passing one BoardInfo array to the handler.
 */
using System.Linq;
using System.ComponentModel.Composition;

namespace Ixrodor.Providers.Bookmark
{
    using System.IO;
    using System.Xml.Serialization;

    [Export(typeof(Provider))]
    class BbsProviderImpl : Provider
    {
        public override string Title
        {
            get { return "Bookmarks"; }
        }

        public override string ToString()
        {
            return "bookmark.ixrodor.jp";
        }

        /// <summary>
        /// 板メニューを作成して通知する。
        /// </summary>
        /// <param name="handler">作成された板メニュー要素を通知するデリゲート</param>
        protected override void CreateBoardMenuImpl(BoardMenuHandler handler)
        {
            var boardList = BoardList.Read();
            // A file with no board elements leaves boardList null, so an empty array stands in and
            // the handler gets an empty menu.
            handler((boardList.boardList ?? new BoardEntry[0]).Select(item =>
                {
                    BoardDesc? boardDesc;
                    ArticleDesc? articleDesc;
                    var srv = Service.ParseUrl(item.url, out boardDesc, out articleDesc);
                    // A url that no service recognizes, or that names no board, becomes null and
                    // is filtered out instead of failing the whole menu.
                    if (srv == null || !boardDesc.HasValue)
                        return (BoardInfo?)null;
                    else
                        return new BoardInfo(srv, boardDesc.Value, item.title, null);
                }).Where(item => item != null).Select(item => item.Value).ToArray(), null);
        }
    }

    [XmlType("board")]
    public class BoardEntry
    {
        [XmlAttribute]
        public string title;
        [XmlAttribute]
        public string url;
    }

    [XmlRoot("bookmark")]
    public class BoardList
    {
        [XmlElement("board")]
        public BoardEntry[] boardList;

        public static BoardList Read()
        {
            var xmls = new XmlSerializer(typeof(BoardList));
            try
            {
                using(var file = new FileStream("boardlist.xml", FileMode.Open, FileAccess.Read))
                {
                    return (BoardList)xmls.Deserialize(file);
                }
            }
            catch
            {
                // A missing, unreadable or malformed file yields an empty list, whose null
                // boardList the menu code above tolerates.
                return new BoardList();
            }
        }
    }
}
