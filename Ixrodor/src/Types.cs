/*
 * Declares the callback delegates for archives, articles, comments and services shared across the
 * library.
 */
using System;

namespace Ixrodor {
    public delegate void ArchiveHandler<T>(T sender, Article article, CommentArchive archive);
    public delegate void ArticleEventHandler(Article article);
    public delegate void CommentArchiveHandler<T>(CommentArchive archive, Exception error, T state);
    public delegate void CommentHandler<T>(T source, Comment comment);
    public delegate void ServiceEventHandler(Service service);
}
