// Stand-in for the maker's Ralvania.Profiles.Session library, which can't be had here: the profile whose game session runs.
using Cysharp.Threading.Tasks;
using UnityEngine;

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

    /// <summary>
    /// Holds the running game session, one at a time: Start logs it and makes it current (in place
    /// of one still running), Quit or the session's TearDown end it.
    /// </summary>
    public class ProfileSessionManager : IProfileSessionManager
    {
        private ProfileSession current;

        public IProfileSession GetCurrent()
        {
            return current;
        }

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

        private class ProfileSession : IProfileSession
        {
            private readonly ProfileSessionManager manager;

            public ProfileSession(ProfileSessionManager manager, IProfile profile)
            {
                this.manager = manager;
                Profile = profile;
            }

            public IProfile Profile { get; }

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
