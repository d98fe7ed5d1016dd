/*
 * Loads the board list from boardlist.xml in the working directory. A missing or unreadable file,
 * or any deserialization error, yields an empty BoardList whose boardList array is null.
 */
using System.IO;
using System.Xml.Serialization;

namespace Ixrodor.Providers.BBS
{
	[XmlRoot("boardlist")]
	class BoardList
	{
		[XmlElement("board")]
		public BoardEntry[] boardList;

		public static BoardList Read()
		{
			var serializer = new XmlSerializer(typeof(BoardList));
			try
			{ 
				using (Stream stream = new FileStream("boardlist.xml", FileMode.Open, FileAccess.Read))
				{
					return (BoardList)serializer.Deserialize(stream);
				}
			}
			catch
			{
				return new BoardList();
			}
		}
	}
}
