// Stand-in for the maker's Ralvania synchronization, profile state and cloud storage libraries, which can't be had here: profiles and their states kept in files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Ralvania.CloudStorage.Models;
using UnityEngine;

namespace Ralvania.Synchronization
{
    public interface IFactory<TIn, TOut>
    {
        TOut Create(TIn input);
    }
}

namespace Ralvania.Profiles.Synchronization.State
{
    public interface IProfileStateManager
    {
        string GetState();
        void SetState(string state);
    }

    // Gives each profile a state file, profile_state_<id>.txt, in the profiles' folder.
    public class ProfileStateManagerFactory(string path) : Ralvania.Synchronization.IFactory<IProfile, IProfileStateManager>
    {
        public IProfileStateManager Create(IProfile input)
        {
            var safeId = new string(input.Id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return new ProfileStateManager(Path.Combine(path, "profile_state_" + safeId + ".txt"));
        }

        private class ProfileStateManager(string filePath) : IProfileStateManager
        {
            // Null when the profile has no state.
            public string GetState() => File.Exists(filePath) ? File.ReadAllText(filePath) : null;

            // Null removes the state.
            public void SetState(string state)
            {
                if (state == null)
                {
                    File.Delete(filePath);
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, state);
            }
        }
    }
}

namespace Ralvania.Profiles.Synchronization
{
    public interface ISyncProfileManager : IEnumerable<IProfile>
    {
        IProfile Current { get; set; }
        int Count { get; }
        void Remove(IProfile profile);
        UniTask<SynchronizationResult> Synchronize(IProfile profile, CancellationToken cancellationToken);
    }

    public record SynchronizationResult(bool IsSuccess, Exception Exception)
    {
        public static SynchronizationResult Success() => new SynchronizationResult(true, null);

        public static SynchronizationResult Failure(Exception exception) => new SynchronizationResult(false, exception);
    }

    public class ProfileStateSynchronizationException : Exception
    {
    }

    public class ProfileSynchronizerManager
    {
    }

    // Keeps the profiles and the current one in profiles.json in the given folder.
    public class SyncProfileManager : ISyncProfileManager
    {
        private readonly string filePath;
        private readonly List<IProfile> profiles = new List<IProfile>();
        private IProfile current;

        public SyncProfileManager(string path)
        {
            filePath = Path.Combine(path, "profiles.json");
            if (File.Exists(filePath))
            {
                var stored = JsonConvert.DeserializeObject<StoredProfiles>(File.ReadAllText(filePath));
                profiles.AddRange(stored?.Profiles ?? new List<Profile>());
                current = profiles.FirstOrDefault(p => p.Id == stored?.CurrentId);
            }
        }

        public IProfile Current
        {
            get => current;
            set
            {
                current = value;
                Save();
            }
        }

        public int Count => profiles.Count;

        // A profile with the same id is replaced.
        public void Add(IProfile profile)
        {
            var index = profiles.FindIndex(p => p.Id == profile.Id);
            if (index < 0)
            {
                profiles.Add(profile);
            }
            else
            {
                profiles[index] = profile;
                if (current != null && current.Id == profile.Id)
                {
                    current = profile;
                }
            }

            Save();
        }

        public void Remove(IProfile profile)
        {
            profiles.RemoveAll(p => p.Id == profile.Id);
            if (current != null && current.Id == profile.Id)
            {
                current = null;
            }

            Save();
        }

        // Needs the internet: without it the result is a CloudStorageNetworkException failure. A
        // cancelled token gives a cancelled task.
        public async UniTask<SynchronizationResult> Synchronize(IProfile profile, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                return SynchronizationResult.Failure(
                    new CloudStorageNetworkException($"No network to synchronize profile {profile.Id}"));
            }

            Save();
            Debug.Log($"Synchronized profile {profile.Id}");
            return SynchronizationResult.Success();
        }

        public IEnumerator<IProfile> GetEnumerator() => profiles.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Save()
        {
            var stored = new StoredProfiles
            {
                CurrentId = current?.Id,
                Profiles = profiles.Select(p => new Profile(p.Id, p.Name)).ToList()
            };
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, JsonConvert.SerializeObject(stored, Formatting.Indented));
        }

        private class StoredProfiles
        {
            public string CurrentId;
            public List<Profile> Profiles;
        }
    }
}

namespace Ralvania.CloudStorage
{
    public interface ICloudStorageService
    {
    }
}

namespace Ralvania.CloudStorage.Models
{
    public class CloudStorageNetworkException(string message) : Exception(message)
    {
    }
}

namespace Ralvania.Profiles.Synchronization.Utilities
{
    public static class UniTaskUtilities
    {
        // One result per task, in order; when any failed, the first failure is thrown.
        public static async UniTask<T[]> WhenAllOrException<T>(this IEnumerable<UniTask<T>> tasks)
        {
            return await Task.WhenAll(tasks.Select(t => t.AsTask()));
        }
    }

    public static class LogSplitUtility
    {
        private const int ChunkLength = 800;

        // Logs the text in pieces of at most 800 characters, since device logs cut long lines.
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
