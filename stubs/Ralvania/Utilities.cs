// Stand-in for the maker's Ralvania.Profiles.Synchronization.Utilities, which can't be had here: waiting for many syncs, logging long text.
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;

namespace Ralvania.Profiles.Synchronization.Utilities
{
    public static class UniTaskUtilities
    {
        /// <summary>
        /// Waits for every task and gives one result per task, in order; when any failed, the
        /// first failure is thrown.
        /// </summary>
        public static async UniTask<T[]> WhenAllOrException<T>(this IEnumerable<UniTask<T>> tasks)
        {
            return await Task.WhenAll(tasks.Select(t => t.AsTask()).ToList());
        }
    }

    public static class LogSplitUtility
    {
        private const int ChunkLength = 800;

        /// <summary>
        /// Hands the text to log in pieces of at most 800 characters, since device logs cut long lines.
        /// </summary>
        public static void Log(string text, Action<string> log)
        {
            if (string.IsNullOrEmpty(text))
            {
                log(text);
                return;
            }

            for (var start = 0; start < text.Length; start += ChunkLength)
            {
                log(text.Substring(start, Math.Min(ChunkLength, text.Length - start)));
            }
        }
    }
}
