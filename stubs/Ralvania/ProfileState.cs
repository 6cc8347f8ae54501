// Stand-in for the maker's Ralvania.Synchronization and profile state libraries, which can't be had here: per-profile state files.
using System.IO;
using System.Linq;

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

    /// <summary>
    /// Gives each profile a state file, profile_state_&lt;id&gt;.txt, in the folder the profiles are kept in.
    /// </summary>
    public class ProfileStateManagerFactory : Ralvania.Synchronization.IFactory<IProfile, IProfileStateManager>
    {
        private readonly string path;

        public ProfileStateManagerFactory(string path)
        {
            this.path = path;
        }

        public IProfileStateManager Create(IProfile input)
        {
            var safeId = new string(input.Id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return new ProfileStateManager(Path.Combine(path, "profile_state_" + safeId + ".txt"));
        }

        private class ProfileStateManager : IProfileStateManager
        {
            private readonly string filePath;

            public ProfileStateManager(string filePath)
            {
                this.filePath = filePath;
            }

            // Null when the profile has no state.
            public string GetState()
            {
                return File.Exists(filePath) ? File.ReadAllText(filePath) : null;
            }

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
