// Stand-in for UniRx's Disposable and MultipleAssignmentDisposable (the package can't be had here): they hand on to System.Reactive's.
using System;

namespace UniRx
{
    public static class Disposable
    {
        public static IDisposable Empty => System.Reactive.Disposables.Disposable.Empty;

        public static IDisposable Create(Action dispose) => System.Reactive.Disposables.Disposable.Create(dispose);
    }

    // Assigning does not dispose the previous disposable; once disposed, whatever is assigned is disposed at once.
    public sealed class MultipleAssignmentDisposable : IDisposable
    {
        private readonly System.Reactive.Disposables.MultipleAssignmentDisposable inner =
            new System.Reactive.Disposables.MultipleAssignmentDisposable();

        public IDisposable Disposable
        {
            get => inner.Disposable;
            set => inner.Disposable = value;
        }

        public void Dispose() => inner.Dispose();
    }
}
