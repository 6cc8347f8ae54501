namespace VALROVIA.TorbeRia
{
    /// <summary>
    /// Device storage shared by the maker's apps, holding the signed-in accounts as one JSON list.
    /// </summary>
    public interface ISharedLoginStorage
    {
        string GetUsersListJson();
        void SetUsersListJson(string jsonString);
    }
}
