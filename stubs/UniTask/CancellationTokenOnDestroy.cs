// Stand-in for UniTask's GetCancellationTokenOnDestroy (the package can't be had here): cancelled when the GameObject is destroyed.
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskCancellationExtensions
    {
        private static readonly ConditionalWeakTable<GameObject, CancellationTokenSource> sources =
            new ConditionalWeakTable<GameObject, CancellationTokenSource>();

        /// <summary>
        /// One token per GameObject, as UniTask's destroy trigger: it is cancelled when the
        /// component's GameObject is destroyed, and is cancelled already for a destroyed component.
        /// </summary>
        public static CancellationToken GetCancellationTokenOnDestroy(this Component component)
        {
            if (component == null)
            {
                return new CancellationToken(true);
            }

            var gameObject = component.gameObject;
            if (!sources.TryGetValue(gameObject, out var source))
            {
                source = new CancellationTokenSource();
                sources.Add(gameObject, source);
                gameObject.Destroyed += source.Cancel;
            }

            return source.Token;
        }
    }
}
