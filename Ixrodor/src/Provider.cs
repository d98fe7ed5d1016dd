/*
 * Discovers board providers as MEF plugins and turns a provider's board menu into a snapshot.
 * Providers is filled by composing a DirectoryCatalog over "lib*.dll" in the current directory,
 * guarded by a double-checked lock. Each provider implements only the callback-based
 * CreateBoardMenuImpl. The blocking CreateBoardMenu and both snapshot paths are built on it, and a
 * null or empty menu becomes a null snapshot.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;

namespace Ixrodor {
    public delegate void BoardMenuHandler(BoardInfo[] menu, Exception error);

    public abstract class Provider : SnapshotContainer<ProviderSnapshot> {
        private class Factory {
            [ImportMany]
            public Provider[] providers;
        }
        private static readonly Factory factory = new Factory();

        public abstract string Title { get; }

        public static Provider[] Providers {
            get {
                // Fast path that skips the lock once composition has filled the array.
                if (factory.providers != null) return factory.providers;
                lock (typeof(Provider)) {
                    if (factory.providers == null) {
                        // Imports every Provider export found in matching assemblies into
                        // factory.providers; once it is set, later calls skip this step.
                        new CompositionContainer(new DirectoryCatalog(".", "lib*.dll")).ComposeParts(factory);
                    }
                }
                return factory.providers;
            }
        }

        protected abstract void CreateBoardMenuImpl(BoardMenuHandler handler);

        public void CreateBoardMenu(BoardMenuHandler handler) {
            CreateBoardMenuImpl(handler);
        }

        public BoardInfo[] CreateBoardMenu() {
            BoardInfo[]  result = null;
            Exception    ex     = null;

            // Blocks until the implementation invokes its handler and the handler calls done,
            // capturing the menu and the error in locals.
            Utility.WaitForCallback(done => CreateBoardMenuImpl(delegate (BoardInfo[] menu, Exception error) {
                result = menu;
                ex     = error;
                done();
            }));

            // A reported error is rethrown even if a menu also came back.
            if (ex != null) throw ex;
            return result;
        }

        protected sealed override void CreateSnapshotImpl(SnapshotHandler<ProviderSnapshot> handler) {
            CreateBoardMenuImpl(delegate (BoardInfo[] result, Exception error) {
                // An empty menu counts as no result, so the handler gets a null snapshot along
                // with whatever error was reported, which may be none.
                if (result == null || result.Length == 0) {
                    handler(null, error);
                    return;
                }

                var snapshot = new ProviderSnapshot(result);
                handler(snapshot, error);
            });
        }

        protected override ProviderSnapshot CreateSnapshotImpl() {
            BoardInfo[] result = CreateBoardMenu();
            if (result == null || result.Length == 0) return null;
            return new ProviderSnapshot(result);
        }
    }

    public class ProviderSnapshot : Snapshot {
        private readonly BoardInfo[] boards;

        public ProviderSnapshot(BoardInfo[] boards) {
            // A null array is stored as an empty one, so BoardCollection is never null.
            this.boards = boards ?? new BoardInfo[0];
        }

        public BoardInfo[] BoardCollection {
            get { return boards; }
        }
    }
}
