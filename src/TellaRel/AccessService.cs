/*
 * Decides whether the signed-in user may play and stores the outcome in the session.
 * CheckAccessToGame tries sources in a fixed order and stops at the first one that grants access:
 * backend subscription, then student pass, then backend one-time purchase, then local store
 * receipts, then the free-play setting. Each successful check goes through OnAccessFound, which
 * stores the access type and saves the session. For non-stub users with a subscription or one-time
 * purchase, it also saves the receipt to the backend. When nothing grants access, the session is
 * reset to no access and NoAccessException is thrown.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using static TellaRel.SessionData;
using TellaRel.Login;
using TellaRel.Service;
using TellaRel.StudentPass;
using TellaRel.Subscription;
using DragonBox.Analytics;

namespace TellaRel
{
    public class AccessService
    {
        private ILoginAccessController loginAccessController;
        private Session session;
        private TellaRelProductSettings settings;
        private PurchasingManager purchasingManager;
	    private IInternetReachabilityProvider internetReachabilityProvider;
	    private IAnalytics analytics;

        
        public AccessService(ILoginAccessController loginAccessController
            , Session session
            , TellaRelProductSettings settings
            , PurchasingManager purchasingManager
	        , IAnalytics analytics
	        , IInternetReachabilityProvider internetReachabilityProvider
        )
        {
            this.loginAccessController = loginAccessController;
            this.session = session;
            this.settings = settings;
            this.purchasingManager = purchasingManager;
	        this.analytics = analytics;
	        this.internetReachabilityProvider = internetReachabilityProvider;
        }

	    /// <summary>
	    /// Adds the two free-play types to the paid ones, so AccessType.None and any other value
	    /// give false. The stored type is read as is and no check is run.
	    /// </summary>
	    public bool HasAccessToGame
        {
            get
            {
                var accessType = session.Data.accessType;
                return HasPaidAccessToGame || accessType == AccessType.FreePlayAfterIntroFlow || accessType == AccessType.FreePlayWithoutIntroFlow;
            }
        }

        public bool HasPaidAccessToGame {
            get{
                var accessType = session.Data.accessType;
                return accessType == AccessType.Subscription || accessType == AccessType.OneTimePurchase || accessType == AccessType.StudentPass;
            }
        }

        public async UniTask CheckAccessToGame()
        {
            Debug.Log(nameof(AccessService) + ".CheckAccessToGame");

            // Both guards throw before any session field is touched, so a failed precondition
            // leaves the stored access type as it was.
            if (!loginAccessController.LoggedIn) {
                throw new InvalidOperationException("User need to be signed in before checking access.");
            }

            if (!internetReachabilityProvider.IsInternetReachable) {
                throw new InvalidOperationException("Must have internet to check if user has access.");
            }
            

            // Order matters here. The one-time purchase check accepts any feature access. The
            // subscription and student-pass checks also need an active subscription or a valid
            // coupon, so they must run first. If they ran after it, every backend subscriber would
            // be stored as OneTimePurchase.
            bool hasAccess = CheckBackendSubscriptionReceiptPresent()
                    || CheckStudentPassPresent()
                    || CheckBackendOneTimePurchaseReceiptPresent()
                    ;

            if (!hasAccess) {
                // Local receipts are queried only when the backend grants nothing. The second
                // await runs only if the first returns false.
                hasAccess = await CheckLocalSubscriptionReceiptPresent() || await CheckLocalOneTimePurchaseReceiptPresent();
            }
            
            // CheckFreeAccess runs only when no receipt was found, so a paying user is never
            // stored as free play.
            if (hasAccess || CheckFreeAccess()) return;
            
            // The stored type is reset so that HasAccessToGame turns false. The session is saved
            // before the throw, so the reset persists.
            session.Data.hadAccessToGameLastTimeOnline = false;
            session.Data.accessType = AccessType.None;
            session.Save();
            throw new NoAccessException("User don't have access.");
        }
        
        /// <summary>
        /// Every Check method calls this on success, so each successful check saves the session
        /// exactly once.
        /// </summary>
        private void OnAccessFound(AccessType accessType)
        {
            Debug.Log($"{nameof(AccessService)}.{nameof(OnAccessFound)} accessType: {accessType}");
            
            // The cached coupon is cleared for any non-student type. CheckStudentPassPresent sets
            // it before this call, so the session saved below holds it.
            if(accessType != AccessType.StudentPass){
	            session.Data.cachedStudentPassFeatureCoupon = null;
            }

	        session.Data.hadAccessToGameLastTimeOnline = true;
            session.Data.accessType = accessType;
            session.Save();

            // This also runs when the access was found on the backend itself.
            if (!loginAccessController.CurrentUserIsStubUser)
            {
                if (session.Data.accessType == AccessType.Subscription ||
                    session.Data.accessType == AccessType.OneTimePurchase
                )
                {
                    purchasingManager.SaveReceiptToBackend();
                }
            }
        }
	      
        /// <summary>
        /// Needs both feature access and an active subscription. Feature access alone is left to
        /// the later one-time purchase check.
        /// </summary>
        private bool CheckBackendSubscriptionReceiptPresent()
        {
	        Debug.Log(nameof(AccessService)+".CheckBackendSubscriptionReceiptPresent");

	       UserData userData = session.Data.userData;

	       if (userData.HasAccessToFeature(settings.FeatureName)
	         && userData.GetActiveSubscription() != null)
	       {
		       Debug.Log("Backend Has Valid Subscription");
		       OnAccessFound(AccessType.Subscription);
		       return true;
	       }
	       
	       return false;
        }
        
	    private bool CheckBackendOneTimePurchaseReceiptPresent()
        {
			Debug.Log(nameof(AccessService)+".CheckBackendOneTimePurchaseReceiptPresent");
            
			UserData userData = session.Data.userData;
			
			if (userData.HasAccessToFeature(settings.FeatureName))
			{
				OnAccessFound(AccessType.OneTimePurchase);
				return true;
			}
			return false;
		}

	   
        
        /// <summary>
        /// Feature access without a valid coupon returns false and leaves the cached coupon
        /// untouched.
        /// </summary>
        private bool CheckStudentPassPresent()
        {
	       Debug.Log(nameof(AccessService)+".CheckStudentPassPresent");
	       
	       UserData userData = session.Data.userData;
	       
	       if(userData.HasAccessToFeature(settings.FeatureName))
	       {
		       StudentPassFeatureCoupon validCoupon = userData.GetValidStudentPassFeatureCoupon();
		       if (validCoupon!=null){
			        Debug.Log("OnBackendUserDataReturned Has Valid StudentPass");
			        session.Data.cachedStudentPassFeatureCoupon = validCoupon;
			        OnAccessFound(AccessType.StudentPass);
			        return true;
		        }
	       }
	       
	       return false;
        }

        /// <summary>
        /// Waits for the first value from the purchasing manager's check. Any exception is logged
        /// and counted as no receipt, so a store failure falls through to the next source instead
        /// of aborting CheckAccessToGame.
        /// </summary>
        private async UniTask<bool> CheckLocalSubscriptionReceiptPresent()
        {
	        Debug.Log(nameof(AccessService) + ".CheckLocalSubscriptionReceiptPresent");

	        try
	        {
		        if (await purchasingManager.CheckLocalSubscriptionReceiptPresent().ToUniTask(useFirstValue: true))
		        {
			        Debug.Log("CheckLocalSubscriptionReceiptPresent: true, user had receipt for Subscription");
			        OnAccessFound(AccessType.Subscription);
			        return true;
		        }
		        Debug.Log("CheckLocalSubscriptionReceiptPresent: false, no Subscription receipt found");
		        return false;
	        } catch (Exception e) {
		        Debug.LogException(e);
		        return false;
	        }
        }

        private async UniTask<bool> CheckLocalOneTimePurchaseReceiptPresent()
        {
	        Debug.Log(nameof(AccessService) + ".CheckLocalOneTimePurchaseReceiptPresent");

	        try 
	        {
		        if(await purchasingManager.CheckLocalOneTimePurchaseReceiptPresent().ToUniTask(useFirstValue: true))
		        {
			        Debug.Log("CheckLocalOneTimePurchaseReceiptPresent: true, user had receipt for OneTimePurchase");
			        OnAccessFound(AccessType.OneTimePurchase);
			        return true;
		        } 
		        Debug.Log("CheckLocalOneTimePurchaseReceiptPresent: false, no OneTimePurchase receipt found");
		        return false;
	        } catch (Exception e) {
		        Debug.LogError("failed checking One-time Purchase. Is non-consumable set up properly? ");
		        Debug.LogException(e);
		        return false;
	        }
        }

        /// <summary>
        /// Only freeplayWithoutIntroFlow grants access here. This class never sets
        /// FreePlayAfterIntroFlow; HasAccessToGame only reads it.
        /// </summary>
        private bool CheckFreeAccess()
        {
	        Debug.Log("CheckFreeAccess");
	        if (settings.FreeplayType == FreeplayType.freeplayWithoutIntroFlow)
	        {
		        analytics.LogEvent("Free Play Without Intro Flow");
		        OnAccessFound(AccessType.FreePlayWithoutIntroFlow);
		        return true;
	        }

	        return false;
        }
    }

    public class NoAccessException : Exception
    {
	    public NoAccessException(string message) : base(message) { }
	    /// <summary>
	    /// Reuses the inner exception's message. A null innerException throws
	    /// NullReferenceException here, before the base constructor runs.
	    /// </summary>
	    public NoAccessException(Exception innerException) : base(innerException.Message, innerException) { }
	    public NoAccessException(string message, Exception innerException) : base(message, innerException) { }
    }
}
