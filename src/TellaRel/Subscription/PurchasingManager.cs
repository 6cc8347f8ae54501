using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using TellaRel.Service;
using UniRx;
using UnityEngine;
using UnityEngine.Purchasing;

namespace TellaRel.Subscription
{
    /// <summary>
    /// Purchases the device's store holds for this user, and handing their receipts to the backend.
    /// </summary>
    public class PurchasingManager
    {
        private readonly TellaRelServiceBackend backend;

        private static Product[] Products => CodelessIAPStoreListener.Instance.StoreController.products.all;

        public PurchasingManager(TellaRelServiceBackend backend)
        {
            this.backend = backend;
        }

        /// <summary>
        /// Emits once whether the store holds a subscription receipt, read when subscribed.
        /// </summary>
        public IObservable<bool> CheckLocalSubscriptionReceiptPresent()
        {
            return CheckLocalReceiptPresent(ProductType.Subscription);
        }

        /// <summary>
        /// Emits once whether the store holds a one-time (non-consumable) purchase receipt.
        /// </summary>
        public IObservable<bool> CheckLocalOneTimePurchaseReceiptPresent()
        {
            return CheckLocalReceiptPresent(ProductType.NonConsumable);
        }

        /// <summary>
        /// Sends every subscription and one-time receipt in the store to the signed-in user's
        /// account. Runs on its own; failures are logged.
        /// </summary>
        public void SaveReceiptToBackend()
        {
            var products = Products
                .Where(p => p.hasReceipt && (p.definition.type == ProductType.Subscription || p.definition.type == ProductType.NonConsumable))
                .ToList();
            foreach (var product in products)
            {
                SendReceipt(product).Forget();
            }
        }

        private async UniTask SendReceipt(Product product)
        {
            try
            {
                await backend.SendReceipt(product.receipt, product.definition.id);
                Debug.Log("PurchasingManager receipt saved to backend for " + product.definition.id);
            }
            catch (Exception e)
            {
                Debug.LogException(new Exception("PurchasingManager failed to save the receipt for " + product.definition.id, e));
            }
        }

        private static IObservable<bool> CheckLocalReceiptPresent(ProductType type)
        {
            return Observable.Create<bool>(observer =>
            {
                observer.OnNext(Products.Any(p => p.definition.type == type && p.hasReceipt));
                observer.OnCompleted();
                return Disposable.Empty;
            });
        }
    }
}
