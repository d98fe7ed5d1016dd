/*
 * Captures one fetch of an article menu as a snapshot, copying the articles into an array and
 * passing the request, response and server times through from the menu.
 */
using System;
using System.Linq;

namespace Ixrodor {
    public class BoardSnapshot : Snapshot {
        public readonly ArticleMenu Menu;
        private readonly ArticleInfo[] list;

        public BoardSnapshot(ArticleMenu menu) {
            this.Menu = menu;
            if (menu.HasResponse) {
                // The articles are copied only when the menu has a response; otherwise
                // ArticleCollection stays null rather than empty.
                this.list = menu.ToArray();
            }
        }

        public ArticleInfo[] ArticleCollection {
            get { return list; }
        }

        /// <summary>
        /// Time at request
        /// </summary>
        public System.DateTime RequestLocalTime {
            get { return this.Menu.RequestLocalTime; }
        }

        /// <summary>
        /// Time at response
        /// </summary>
        public System.DateTime RespondLocalTime {
            get { return this.Menu.RespondLocalTime; }
        }

        /// <summary>
        /// Time at server
        /// </summary>
        public DateTime? RespondServerTime {
            get { return this.Menu.RespondServerTime; }
        }
    }
}
