// Stand-in for Unity IAP (UnityEngine.Purchasing) (the billing service can't be had here): the store answers unpaid; only a test's own AddPurchase puts a receipt on a product.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    public enum ProductType
    {
        Consumable = 0,
        NonConsumable = 1,
        Subscription = 2,
    }

    public class ProductDefinition
    {
        public ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            storeSpecificId = id;
            this.type = type;
        }

        public string id { get; }

        public string storeSpecificId { get; }

        public ProductType type { get; }
    }

    public class Product
    {
        internal Product(ProductDefinition definition, string receipt)
        {
            this.definition = definition;
            this.receipt = receipt;
        }

        public ProductDefinition definition { get; }

        public string receipt { get; }

        public bool hasReceipt => !string.IsNullOrEmpty(receipt);
    }

    /// <summary>The device's store account: the products it holds a purchase for.</summary>
    public static class StoreStandIn
    {
        private static readonly object gate = new object();
        private static readonly List<Product> products = new List<Product>();

        public static IEnumerable<Product> Products
        {
            get
            {
                lock (gate)
                {
                    return products.ToArray();
                }
            }
        }

        public static void AddPurchase(string productId, ProductType type, string receipt)
        {
            lock (gate)
            {
                products.RemoveAll(p => p.definition.id == productId);
                products.Add(new Product(new ProductDefinition(productId, type), receipt));
            }
        }

        internal static void ResetState()
        {
            lock (gate)
            {
                products.Clear();
            }
        }
    }
}
