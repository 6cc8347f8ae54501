// Stand-in for the maker's Ralvania.Profiles and Ralvania.Profiles.Session libraries, which can't be had here: a player profile, its game session.
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace Ralvania.Profiles
{
    public interface IProfile
    {
        string Id { get; }
        string Name { get; }
    }

    public class Profile : IProfile
    {
        // The placeholder profile "auto", used before a real one is chosen.
        public Profile() : this("auto", string.Empty)
        {
        }

        [JsonConstructor]
        public Profile(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        public override string ToString() => $"Profile {Id} ({Name})";
    }
}

namespace Ralvania.Profiles.Session
{
    public interface IProfileSession
    {
        IProfile Profile { get; }
        UniTask TearDown();
    }

    public interface IProfileSessionManager
    {
        IProfileSession GetCurrent();
        UniTask Start(IProfile profile);
        UniTask Quit(IProfile profile);
    }

    // One session at a time: Start makes it current (in place of one still running); Quit or TearDown ends it.
    public class ProfileSessionManager : IProfileSessionManager
    {
        private ProfileSession current;

        public IProfileSession GetCurrent() => current;

        public UniTask Start(IProfile profile)
        {
            Debug.Log("Start game session for profile " + profile.Id);
            current = new ProfileSession(this, profile);
            return UniTask.CompletedTask;
        }

        public UniTask Quit(IProfile profile)
        {
            if (current != null)
            {
                Debug.Log("Quit game session for profile " + (profile ?? current.Profile).Id);
                current = null;
            }

            return UniTask.CompletedTask;
        }

        private class ProfileSession(ProfileSessionManager manager, IProfile profile) : IProfileSession
        {
            public IProfile Profile => profile;

            public UniTask TearDown()
            {
                if (manager.current == this)
                {
                    Debug.Log("Tear down game session for profile " + Profile.Id);
                    manager.current = null;
                }

                return UniTask.CompletedTask;
            }
        }
    }
}
