/*
 * Groups the fields of one numbered post, all text except the number, in a mutable struct.
 */
using System.Web;

namespace Ixrodor.Providers
{
    public struct ReadCgiPost
    {
        public int number;
        public string datetime;
        public string author;
        public string from;
        public string mail;
        public string body;
        public string title;
    }
}
