/*
 * Shared login storage that keeps nothing. Outside the editor, reads log an exception, and every
 * read returns an empty string. Writes are discarded.
 */
using UnityEngine;
using System;


namespace VALROVIA.TorbeRia
{
    public class SharedLoginStorage: ISharedLoginStorage {

        const string iosStorageKey = "login";
        private const string accessGroup = "group.com.ralvania.shared";

        public string GetUsersListJson(){
            if(!Application.isEditor)
                Debug.LogException(new Exception("Secure Storage not implemented on this platform"));
            return "";
        }

        public void SetUsersListJson(string jsonString) {

        }
    }
}
