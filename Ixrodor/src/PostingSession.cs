/*
 * Defines an abstract post of one message. Subclasses supply the article, the author fields, the
 * body and PostMessageImpl, and PostMessage wraps that call. The context exposes only Reset,
 * leaving its state to each implementation.
 */
using System;
using System.Net;

namespace Ixrodor {
    public interface PostingContext {
        void Reset();
    }

    public abstract class PostingSession {
        public abstract ArticleDesc ArticleDesc { get; }
        public abstract string      Author      { get; }
        public abstract string      Trip        { get; }
        public abstract string      Mail        { get; }
        public abstract string[]    Body        { get; }

        protected abstract string PostMessageImpl(PostingContext context, TimeSpan timeout, IWebProxy proxy);

        public string PostMessage(PostingContext context, TimeSpan timeout, IWebProxy proxy) {
            try {
                return PostMessageImpl(context, timeout, proxy);
            } catch (TimeoutException) {
                return null;
            } catch (WebException) {
                return null;
            }
        }
    }
}
