/*
 * Picks the first screen when the app starts. Start gets the manager and runs Initialize, which
 * shows the loading screen and waits for the manager to finish initializing. On the first run per
 * process it then runs a one-time device-secret migration. After that it refreshes an expired
 * session and hands off to DetermineFirstScreen. That method chooses a path from login state,
 * connectivity, stub-user status, shared keystore contents and session count. The possible
 * destinations are the game or apps hub, the login menu, shared login, or the subscription menu.
 * Logged-out users end up in CheckHasAccess, which reuses or creates a stub user before checking
 * access.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using DragonBox.Analytics;
using UnityEngine;
using TellaRel.DeepLink;
using TellaRel.Login;
using UniRx;

namespace TellaRel
{
	public class TellaRelIntroController : MonoBehaviour
	{
		/// <summary>
		/// Static, so the migration runs only once per process even if this controller is created
		/// again.
		/// </summary>
		static bool firstRun = true;

		[SerializeField] protected ScreenController loadingScreen;

		TellaRelManager manager;

		public void Start()
		{
			manager = TellaRelManager.Instance;
			Initialize().Forget();
		}

		async UniTask Initialize()
		{
			loadingScreen.Launch(manager);
			await UniTask.WaitUntil(() => manager.Initialized);
			if (firstRun)
			{
				firstRun = false;
				try
				{
					await MissingDeviceSecretPatch.Patch(manager);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					// A failed migration blocks startup: the app quits after the alert is
					// answered, and the return skips the session check.
					manager.UserDialogManager.RequestAlert("Migration",
						"Error: " + e.Message, "OK")
						.Subscribe(result => Application.Quit());
						return;
				}
			}

			CheckIfSessionNeedsRefreshing();
		}

		private void CheckIfSessionNeedsRefreshing()
		{
			if(manager.LoginAccessController != null)
				Debug.Log($"CheckIfSessionNeedsRefreshing  LoggedInAndSessionValid:{manager.LoginAccessController.LoggedInAndSessionValid()}  IsSessionExpired:{manager.LoginAccessController.SessionExpired}   CurrentUserID is null:{string.IsNullOrEmpty(manager.LoginAccessController.CurrentUserID)}");
			else
				Debug.LogError("CheckIfSessionNeedsRefreshing manager.LoginAccessController is null");
			// After a refresh attempt, DetermineFirstScreen runs whether the refresh succeeded or
			// failed.
			if (SessionExpired())
			{
				Debug.Log("Session needs refreshing");
				if (manager.IsInternetReachable)
				{
					RefreshExpiredSession();
				}
				else
				{
					// Offline, the popup callback retries the refresh. AddTo ties the subscription
					// to this component's lifetime.
					manager.InternetGate.ShowNoConnectionPopup(RefreshExpiredSession).AddTo(this);
				}
			}
			else
			{
				Debug.Log("No previous session to refresh");
				DetermineFirstScreen();
			}
		}

		bool SessionExpired()
		{
			Debug.Log("SessionExpired:" + (manager.LoginAccessController.LoggedIn && manager.LoginAccessController.SessionExpired) + 
				"   --LoggedIn:"+ manager.LoginAccessController.LoggedIn + 
				"  --SessionExpired:"+ manager.LoginAccessController.SessionExpired);
			// True only for a logged-in user with an expired session. A logged-out user never
			// counts as expired.
			return manager.LoginAccessController.LoggedIn && manager.LoginAccessController.SessionExpired;
		}

		void RefreshExpiredSession()
		{
			RefreshExpiredSessionAsync().Forget();
		}

		async UniTask RefreshExpiredSessionAsync()
		{
			Debug.Log("RefreshExpiredSession");
			try
			{
				// The token is cancelled when this component is destroyed. An error is only
				// logged, so startup goes on either way.
				await manager.LoginAccessController.RefreshSession(this.GetCancellationTokenOnDestroy());
				Debug.Log("OnRefreshExpiredSessionSuccess");
				DetermineFirstScreen();
			}
			catch (Exception e)
			{
				Debug.Log($"OnRefreshExpiredSessionError:{e}");
				DetermineFirstScreen();
			}
		}

		void DetermineFirstScreen()
		{
			// This launch parameter clears the shared keystore and quits without showing any
			// screen.
			if (AppInfoUtility.IsLaunchParameterPresent(DeepLinkParameters.DeleteSharedLoginData))
			{
				manager.LoginAccessController.ClearSharedKeystore();
				Application.Quit();
				return;
			}

			if (manager.IsUserLoggedIn) // case 1
			{
				manager.Analytics.LogEvent("Authenticate User Through Session");
				Debug.Log("DetermineFirstScreen case 1, valid session");
				// A logged-in stub user whose uuid is in the shared keystore logs in through that
				// entry. If the keystore has users but none matches, shared login opens. An empty
				// keystore falls through to CheckHasAccess.
				if (manager.Session.Data.IsStubUser)
				{
					var users = manager.LoginAccessController.GetUsersFromSharedKeystore(true,
						manager.BackendSettings.BackendEnvironment.ToString());
					if (users.users.Length > 0)
					{
						var userInSharedLogin = users.users.FirstOrDefault(x =>
							x.uuid == manager.LoginAccessController.CurrentUserID);
						if (userInSharedLogin != null)
						{
							LoginWithStubUserFromSharedLogin(userInSharedLogin).Forget();
							return;
						}
						else
						{
							loadingScreen.Complete();
							GoToSharedLoginWithoutWebLogin();
							return;
						}
					}
				}
				CheckHasAccess();
			}
			else if (!manager.IsInternetReachable)
			{
				loadingScreen.Complete();
				if (manager.Session.Data.hadAccessToGameLastTimeOnline) // case 2
				{
					Debug.Log("DetermineFirstScreen case 2, offline but had access");
					manager.Analytics.LogEvent("Start-up screen", new System.Collections.Generic.Dictionary<string, object>()
					{
						{"Reason", "Lack of connectivity"}
					});
					manager.Analytics.LogEvent("GoTo Game Due To Lack Of Connectivity");
					GoToGameOrAppsHub();
				}
				else // case 3
				{
					Debug.Log("DetermineFirstScreen case 3, force connecting to internet to check for receipts");
					manager.InternetGate.ShowNoConnectionPopup(CheckHasAccess).AddTo(this);
				}
			}
			else if (!string.IsNullOrEmpty(manager.Session.Data.userId)) //Should not occur, just in case
			{
				loadingScreen.Complete();
				Debug.Log("DetermineFirstScreen case 4, Force Log in for user who was previously logged in");
				GoToLogin(false);
			}
			else if (manager.Session.Data.sessionCount == 0)
			{
				var users = manager.LoginAccessController.GetUsersFromSharedKeystore(
					true, manager.BackendSettings.BackendEnvironment.ToString());
				if (users.users.Length > 0)
				{
					// For a Student Pass launch, a matching shared-login user is logged in
					// directly. With no match, the normal access check runs.
					if (manager.StudentPassController.LaunchIsPending)
					{
						Debug.Log("DetermineFirstScreen case 7, App was launched from Student Pass Menu in another app, but this app is not signed in yet.");
						var userFoundInSharedLogin = manager.StudentPassController.FindStudentPassUserInSharedLogin();
						Debug.Log("userFoundInSharedLogin: " + userFoundInSharedLogin);
						if (userFoundInSharedLogin != null)
						{
							LoginWithStubUserFromSharedLogin(userFoundInSharedLogin).Forget();
							return;
						}
						CheckHasAccess();
						return;
					}
					else
					{
						loadingScreen.Complete();
						Debug.Log("DetermineFirstScreen case 5, GoToSharedLogin AfterParentGate");
						GoToSharedLoginWithoutWebLogin();
						return;
					}
				}
				Debug.Log("DetermineFirstScreen case 6, CheckHasAccess");
				CheckHasAccess();
			}
			else
			{
				Debug.Log("DetermineFirstScreen case 6, CheckHasAccess");
				CheckHasAccess();
			}
		}

		void CheckHasAccess()
		{
			Debug.Log("CheckHasAccess");

			if (manager.IsUserLoggedIn)
			{
				// Both callbacks are CheckHasAccess, so either outcome re-runs this check.
				if (manager.StudentPassController.LaunchIsPending)
				{
					manager.StudentPassController.ConfirmStudentPassUserIsSignedIn(CheckHasAccess, CheckHasAccess);
					return;
				}

				VerifyAccessToFeature(GoToGameOrAppsHub, DetermineNextScreenForUserWithoutAccess);
			}
			else
			{
				// A logged-out user waits for connectivity, then gets a stub user reused from the
				// shared keystore or newly created.
				manager.InternetGate.EnsureInternetReachable(() => LoadOrCreateStubUser().Forget());
			}
		}

		void VerifyAccessToFeature(Action onAccess, Action onNoAccess)
		{
			if (manager.AccessService.HasAccessToGame)
			{
				if (onAccess != null)
				{
					onAccess();
				}
			}
			else
			{
				if (onNoAccess != null)
				{
					onNoAccess();
				}
			}
		}

		/// <summary>
		/// Reuses the first stub user in the shared keystore before making a new one; after that
		/// user fails to log in, a new one is made. A failed creation waits for the network before
		/// it tries again.
		/// </summary>
		private async UniTaskVoid LoadOrCreateStubUser(bool createNew = false)
		{
			//Load existing stub user from shared login, if exists
			Debug.Log("LoadOrCreateStubUser");
			var usersInSharedLogin = manager.LoginAccessController.GetUsersFromSharedKeystore(false,
				manager.BackendSettings.BackendEnvironment.ToString());
			// createNew skips reuse, so a shared stub user that just failed to log in is not tried
			// again.
			var userToLoad = createNew ? null : usersInSharedLogin.stubUsers.FirstOrDefault();
			if (userToLoad != null)
			{
				Debug.Log("Stub user found in shared login. Try login with the shared stub user.");
				LoginWithStubUserFromSharedLogin(userToLoad).Forget();
			}
			else //Create new stub user, if doesn't exist
			{
				Debug.Log("No stub users found in shared login. We create a new one instead.");
				try
				{
					await manager.LoginService.CreateStubUser();
					// A pending Student Pass redemption takes over here, and the access check is
					// skipped.
					if (manager.StudentPassController.RedeemingIsPending)
					{
						manager.StudentPassController.OnStudentPassEnrollDeepLinkMatched();
						return;
					}

					VerifyAccessToFeature(GoToGameOrAppsHub, DetermineNextScreenForUserWithoutAccess);
				}
				catch (Exception)
				{
					// The retry passes no argument, so it may again reuse a shared stub user
					// before trying to create one.
					manager.InternetGate.EnsureInternetReachable(() => LoadOrCreateStubUser().Forget());
				}
			}
		}

		async UniTask LoginWithStubUserFromSharedLogin(SharedLoginUser stubUser)
		{
			Debug.Log("LoginWithStubUserFromSharedLogin");
			try
			{
				await manager.LoginService.LoginWithSharedLoginUser(stubUser);
				CheckHasAccess();
			}
			catch (Exception)
			{
				// Any login failure, including a network one, switches to creating a new stub
				// user.
				LoadOrCreateStubUser(createNew: true).Forget();
			}
		}

		protected virtual void GoToGameOrAppsHub()
		{
			// Incremented and saved before leaving, so later launches skip the sessionCount == 0
			// branch.
			manager.Session.Data.sessionCount++;
			manager.Session.Save();
			manager.GoToGameOrAppsHub();
		}

		void GoToLogin(bool showSignupOrSkipDialog)
		{
			GoToLogin(showSignupOrSkipDialog, false, false);
		}

		void GoToSharedLoginWithoutWebLogin()
		{
			GoToLogin(false, false, true);
		}

		/// <summary>
		/// Success verifies access. The second callback reopens the login menu with every option
		/// off.
		/// </summary>
		void GoToLogin(bool showSignupOrSkipDialog, bool skipSharedLogin, bool skipWebLogin)
		{
			manager.GoToTellaRelLoginMenu(showSignupOrSkipDialog, skipSharedLogin, skipWebLogin, () =>
				VerifyAccessToFeature(GoToGameOrAppsHub, DetermineNextScreenForUserWithoutAccess),
				() => GoToLogin(false)).Forget();
		}

		void DetermineNextScreenForUserWithoutAccess()
		{
			// A user without access goes back to login if the session expired, otherwise to the
			// subscription menu.
			if (SessionExpired())
			{
				GoToLogin(false);
			}
			else
			{
				manager.GoToSubscriptionMenu();
			}
		}
	}
}
