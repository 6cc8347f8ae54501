// Stand-in for the maker's Ralvania.Profiles.Synchronization library, which can't be had here: profiles kept in a JSON file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Ralvania.CloudStorage.Models;
using UnityEngine;

namespace Ralvania.Profiles.Synchronization
{
    public interface ISyncProfileManager : IEnumerable<IProfile>
    {
        IProfile Current { get; set; }
        int Count { get; }
        void Remove(IProfile profile);
        UniTask<SynchronizationResult> Synchronize(IProfile profile, CancellationToken cancellationToken);
    }

    public class SynchronizationResult
    {
        private SynchronizationResult(bool isSuccess, Exception exception)
        {
            IsSuccess = isSuccess;
            Exception = exception;
        }

        public bool IsSuccess { get; }
        public Exception Exception { get; }

        public static SynchronizationResult Success()
        {
            return new SynchronizationResult(true, null);
        }

        public static SynchronizationResult Failure(Exception exception)
        {
            return new SynchronizationResult(false, exception);
        }
    }

    public class ProfileStateSynchronizationException : Exception
    {
        public ProfileStateSynchronizationException(string message) : base(message)
        {
        }
    }

    public class ProfileSynchronizerManager
    {
    }

    /// <summary>
    /// Keeps the profiles and the current one in profiles.json in the given folder. Synchronize
    /// needs the network: it saves and succeeds when the internet is reachable, and fails with a
    /// CloudStorageNetworkException result when it is not.
    /// </summary>
    public class SyncProfileManager : ISyncProfileManager
    {
        private const string FileName = "profiles.json";

        private readonly string filePath;
        private readonly List<IProfile> profiles = new List<IProfile>();
        private IProfile current;

        public SyncProfileManager(string path)
        {
            filePath = Path.Combine(path, FileName);
            Load();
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

        // A cancelled token gives a cancelled task; failures come back as results.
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

        public IEnumerator<IProfile> GetEnumerator()
        {
            return profiles.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void Load()
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            var stored = JsonConvert.DeserializeObject<StoredProfiles>(File.ReadAllText(filePath));
            if (stored?.Profiles != null)
            {
                profiles.AddRange(stored.Profiles);
            }

            current = profiles.FirstOrDefault(p => p.Id == stored?.CurrentId);
        }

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
