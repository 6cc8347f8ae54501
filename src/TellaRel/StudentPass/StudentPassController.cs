using System;
using System.Linq;
using TellaRel.DeepLink;
using TellaRel.Login;
using UnityEngine;

namespace TellaRel.StudentPass
{
    /// <summary>
    /// Student Pass deep links, any scheme:
    /// &lt;scheme&gt;://studentpass/enroll?code=&lt;coupon code&gt; asks to redeem a coupon, and
    /// &lt;scheme&gt;://studentpass/launch?user_id=&lt;uuid&gt; comes from another app's Student Pass menu
    /// to play as that student.
    /// </summary>
    public class StudentPassController
    {
        private const string host = "studentpass";
        private const string enrollPath = "/enroll";
        private const string launchPath = "/launch";

        private readonly TellaRelManager manager;
        private string pendingCouponCode;
        private string pendingLaunchUserId;

        /// <summary>
        /// An enrollment link arrived and its coupon is still to be redeemed in the Student Pass
        /// menu.
        /// </summary>
        public bool RedeemingIsPending { get; private set; }

        /// <summary>
        /// A launch link arrived and whether its student is signed in is still to be confirmed.
        /// </summary>
        public bool LaunchIsPending { get; private set; }

        public StudentPassController(TellaRelManager manager)
        {
            this.manager = manager;
            manager.StudentPassMenuClosed += OnStudentPassMenuClosed;
        }

        public bool TryParseStudentPassEnrollDeepLink(string url)
        {
            if (!TryMatch(url, enrollPath, "code", out var code))
            {
                return false;
            }

            Debug.Log("StudentPass enroll deep link matched, code:" + code);
            pendingCouponCode = code;
            RedeemingIsPending = true;
            return true;
        }

        public bool TryParseStudentPassLaunchDeepLink(string url)
        {
            if (!TryMatch(url, launchPath, "user_id", out var userId))
            {
                return false;
            }

            Debug.Log("StudentPass launch deep link matched, user_id:" + userId);
            pendingLaunchUserId = userId;
            LaunchIsPending = true;
            return true;
        }

        /// <summary>
        /// The launch link's student among the accounts shared on this device, or null.
        /// </summary>
        public SharedLoginUser FindStudentPassUserInSharedLogin()
        {
            var users = manager.LoginAccessController.GetUsersFromSharedKeystore(true,
                manager.BackendSettings.BackendEnvironment.ToString());
            return users.users.Concat(users.stubUsers).FirstOrDefault(user => user.uuid == pendingLaunchUserId);
        }

        /// <summary>
        /// Ends the pending launch: onSuccess when the launch link's student is the signed-in user,
        /// onFailure otherwise.
        /// </summary>
        public void ConfirmStudentPassUserIsSignedIn(Action onSuccess, Action onFailure)
        {
            var userId = pendingLaunchUserId;
            LaunchIsPending = false;
            pendingLaunchUserId = null;

            var signedIn = manager.LoginAccessController.LoggedIn
                           && manager.LoginAccessController.CurrentUserID == userId;
            Debug.Log($"ConfirmStudentPassUserIsSignedIn user_id:{userId} signedIn:{signedIn}");
            if (signedIn)
            {
                onSuccess();
            }
            else
            {
                onFailure();
            }
        }

        public void OnStudentPassEnrollDeepLinkMatched()
        {
            Debug.Log("OnStudentPassEnrollDeepLinkMatched code:" + pendingCouponCode);
            manager.GoToStudentPassMenu();
        }

        private void OnStudentPassMenuClosed()
        {
            // The menu redeems the coupon; once it is closed nothing is pending any more.
            RedeemingIsPending = false;
            pendingCouponCode = null;
        }

        private static bool TryMatch(string url, string path, string parameterName, out string value)
        {
            value = null;
            var schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd <= 0)
            {
                return false;
            }

            // Split by hand: System.Uri reads some custom schemes (e.g. one letter) as file paths.
            var rest = url.Substring(schemeEnd + 3);
            var queryStart = rest.IndexOfAny(new[] { '?', '#' });
            var location = queryStart < 0 ? rest : rest.Substring(0, queryStart);
            var pathStart = location.IndexOf('/');
            var linkHost = pathStart < 0 ? location : location.Substring(0, pathStart);
            var linkPath = pathStart < 0 ? "" : location.Substring(pathStart).TrimEnd('/');
            if (!string.Equals(linkHost, host, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(linkPath, path, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return AppInfoUtility.ParseQuery(url).TryGetValue(parameterName, out value) && !string.IsNullOrEmpty(value);
        }
    }
}
