// Stand-in for the maker's Ralvania.Profiles library, which can't be had here: a player profile.
using Newtonsoft.Json;

namespace Ralvania.Profiles
{
    public interface IProfile
    {
        string Id { get; }
        string Name { get; }
    }

    /// <summary>
    /// new Profile() is the placeholder profile "auto" used before a real one is chosen.
    /// </summary>
    public class Profile : IProfile
    {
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

        public override string ToString()
        {
            return $"Profile {Id} ({Name})";
        }
    }
}
