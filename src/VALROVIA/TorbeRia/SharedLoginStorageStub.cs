/*
 * Keeps the shared users list JSON in memory. The constructor sets the starting value, and each
 * SetUsersListJson call replaces what GetUsersListJson returns.
 */
namespace VALROVIA.TorbeRia
{
    public class SharedLoginStorageStub : ISharedLoginStorage
    {
	    private string usersListJson = "";
	    private string singleUserJson =
		    @"{
									""users"" : [
										{
										""username"" : ""testuser"",
										""avatar"" : null,
										""oauth"" : {
											""expires"" : 1645057783000,
											""device_secret"" : ""<DEVICE_SECRET>"",
											""id_token"" : ""<ID_TOKEN>""
										},
										""uuid"" : """"
										}
									],
									""stubUsers"" : [
									]
								}";
        
        /// <summary>
        /// Replaces the empty default. A null argument is stored as is and returned by
        /// GetUsersListJson.
        /// </summary>
        public SharedLoginStorageStub(string sharedLoginJsonUsersList){
	        usersListJson = sharedLoginJsonUsersList;
        }

        public string GetUsersListJson()
        {
            return usersListJson;
        }

        public void SetUsersListJson(string jsonString)
        {
            usersListJson = jsonString;
        }
    }
}
