/*
 * Holds backend endpoint URLs and OAuth settings as an editable Unity asset and serves them
 * through TellaRelServiceBackend.IEndPointSettings. Setting BackendEnvironment to any value other
 * than PROD rewrites the host of all nine endpoint fields and of four endpoints inside the OAuth
 * settings by inserting the environment name. Setting PROD only stores the value and leaves the
 * URLs as they are. UseFullScreenBrowser reads the platform-specific browser choice from the same
 * OAuth settings.
 */
using System;
using UnityEngine;
using VALROVIA.Backend.OAuth;
using TellaRel.Service;

namespace TellaRel.Backend
{
	[CreateAssetMenu(fileName = "BackendSettings", menuName = "Studio Tools/BackendSettings", order = 1)]
	public class BackendSettings : ScriptableObject, TellaRelServiceBackend.IEndPointSettings
	{
		/// <summary>
		/// When the Inspector or serialization assigns this field, the value is stored without
		/// running the BackendEnvironment setter, so endpoints are rewritten only when code assigns
		/// the property.
		/// </summary>
		[SerializeField] private BackendEnvironment backendEnvironment;
		[SerializeField] string loginEndPoint;
		[SerializeField] string signupEndPoint;
		[SerializeField] string userDataEndPoint;
		[SerializeField] string featureCouponEndPoint;
		[SerializeField] string authenticateEndPoint;
		[SerializeField] string sendReceiptEndPoint;
		[SerializeField] string plansEndPoint;
		[SerializeField] string ralvaniaEventEndPoint;
		[SerializeField] string deleteAccountEndpoint;
		[SerializeField] OAuthSettings oauthSettings;
		[SerializeField] bool useAnalytics;

		

		#region IEndPointSettings
		public string LoginEndPoint { get => loginEndPoint;
		set => loginEndPoint = value; }
		public string SignupEndPoint { get => signupEndPoint;
		set => signupEndPoint = value; }
		public string UserDataEndPoint { get => userDataEndPoint;
		set => userDataEndPoint = value; }
		public string FeatureCouponEndPoint { get => featureCouponEndPoint;
		set => featureCouponEndPoint = value; }
        public string AuthenticateEndPoint { get => authenticateEndPoint;
		set => authenticateEndPoint = value; }
        public string SendReceiptEndPoint { get => sendReceiptEndPoint;
		set => sendReceiptEndPoint = value; }
        public string PlansEndPoint { get => plansEndPoint;
		set => plansEndPoint = value; }
		/// <summary>
		/// TokenEndPoint has no field of its own. It reads and writes tokenEndpoint on the
		/// oauthSettings object, so a write here changes the same object that OAuthSettings
		/// returns.
		/// </summary>
		public string TokenEndPoint { get => oauthSettings.tokenEndpoint;
		set => oauthSettings.tokenEndpoint = value; }

		public string RalvaniaEventEndpoint { get => ralvaniaEventEndPoint; set => ralvaniaEventEndPoint = value; }
		public string DeleteAccountEndpoint { get => deleteAccountEndpoint; set => deleteAccountEndpoint = value; }

		public OAuthSettings OAuthSettings { get => oauthSettings; }
		public bool UseAnalytics { get => useAnalytics; }

		#endregion

		public BackendEnvironment BackendEnvironment
		{
			get => backendEnvironment;
			// Switching back to PROD does not undo an earlier conversion. With STAGE and then
			// PROD, the hosts keep "ralvania-STAGE.it". Setting a second non-PROD value also keeps
			// the first suffix, because converted hosts no longer match.
			set
			{
				backendEnvironment = value;
				if(backendEnvironment != BackendEnvironment.PROD){
					UpdateEndPoints(backendEnvironment);
				}
			}
		}

		/// <summary>
		/// In the editor, and on platforms other than iPhone and Android, the result is false. On
		/// those two platforms it is true only when the matching browser setting is FullScreen.
		/// </summary>
		public bool UseFullScreenBrowser(){
			var useFullscreenBrowser = false;
			if (!Application.isEditor)
			{
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					useFullscreenBrowser = oauthSettings.iOSBrowserSettings == OAuthSettings.IOSBrowserSettings.FullScreen;
				}
				if (Application.platform == RuntimePlatform.Android)
				{
					useFullscreenBrowser = oauthSettings.androidBrowserSettings == OAuthSettings.AndroidBrowserSettings.FullScreen;
				}
			}
			return useFullscreenBrowser;
		}

		/// <summary>
		/// Each endpoint is read, converted and written back, so the conversion acts on the URLs
		/// that are current at the time of the call. Every endpoint must be non-null, because
		/// Replace is called on it.
		/// </summary>
		private void UpdateEndPoints(BackendEnvironment environment)
		{
		LoginEndPoint = ConvertEndpoint(LoginEndPoint, environment);
		SignupEndPoint = ConvertEndpoint(SignupEndPoint, environment);
		AuthenticateEndPoint = ConvertEndpoint(AuthenticateEndPoint, environment);
		UserDataEndPoint = ConvertEndpoint(UserDataEndPoint, environment);
		FeatureCouponEndPoint = ConvertEndpoint(FeatureCouponEndPoint, environment);
		SendReceiptEndPoint = ConvertEndpoint(SendReceiptEndPoint, environment);
		PlansEndPoint = ConvertEndpoint(PlansEndPoint, environment);
		RalvaniaEventEndpoint = ConvertEndpoint(RalvaniaEventEndpoint, environment);
		DeleteAccountEndpoint = ConvertEndpoint(DeleteAccountEndpoint, environment);
		OAuthSettings.authorizationEndpoint = ConvertEndpoint(OAuthSettings.authorizationEndpoint, environment);
		OAuthSettings.tokenEndpoint = ConvertEndpoint(OAuthSettings.tokenEndpoint, environment);
		OAuthSettings.revokeTokenEndpoint = ConvertEndpoint(OAuthSettings.revokeTokenEndpoint, environment);
		OAuthSettings.sessionDestructionEndpoint = ConvertEndpoint(OAuthSettings.sessionDestructionEndpoint, environment);
	}

    	/// <summary>
    	/// For example, with STAGE "api.ralvania.it" becomes "api.ralvania-STAGE.it"; calling it a
    	/// second time with a host already converted leaves it unchanged, because
    	/// "ralvania-STAGE.it" no longer contains "ralvania.it".
    	/// </summary>
    	private static string ConvertEndpoint(string setting, BackendEnvironment backendEnvironment) {
	    // Replace matches ordinally and case-sensitively, so a host written "Ralvania.it" stays
	    // unchanged. The enum value's name is inserted exactly as it is spelled.
	    return setting.Replace("ralvania.it", string.Format("ralvania-{0}.it",  backendEnvironment));
    	}

	}
}
