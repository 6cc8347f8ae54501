// Stand-in for Unity's CrashReportHandler, UnityEngine.Assertions, Unity Gaming Services core and Unity IAP (they can't be had here): crash metadata in memory, assertions that throw, a store that answers unpaid unless a test calls its products' AddPurchase.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.CrashReportHandler
{
    public static class CrashReportHandler
    {
        private static readonly ConcurrentDictionary<string, string> metadata = new();

        public static void SetUserMetadata(string key, string value)
        {
            if (value == null)
            {
                metadata.TryRemove(key, out _);
            }
            else
            {
                metadata[key] = value;
            }
        }

        public static string GetUserMetadata(string key) => metadata.GetValueOrDefault(key);

        internal static void ResetState() => metadata.Clear();
    }
}

namespace UnityEngine.Assertions
{
    public class AssertionException(string message, string userMessage)
        : Exception(userMessage == null ? message : message + "\n" + userMessage)
    {
    }

    public static class Assert
    {
        public static void IsTrue(bool condition, string message)
        {
            if (!condition)
            {
                throw new AssertionException("Assertion failure. Value was False\nExpected: True", message);
            }
        }
    }
}

namespace Unity.Services.Core
{
    /// <summary>Nothing reads the options here: the services are ready at once.</summary>
    public class InitializationOptions
    {
    }

    public static class UnityServices
    {
        public static Task InitializeAsync(InitializationOptions options) => Task.CompletedTask;
    }
}

namespace Unity.Services.Core.Environments
{
    public static class EnvironmentsOptionsExtensions
    {
        public static InitializationOptions SetEnvironmentName(this InitializationOptions self, string environmentName)
        {
            if (string.IsNullOrEmpty(environmentName))
            {
                throw new ArgumentException("Environment name cannot be null or empty.", nameof(environmentName));
            }
            return self;
        }
    }
}

namespace UnityEngine.Purchasing
{
    public enum ProductType
    {
        NonConsumable = 1,
        Subscription = 2,
    }

    public class ProductDefinition(string id, ProductType type)
    {
        public string id { get; } = id;

        public ProductType type { get; } = type;
    }

    public class Product(ProductDefinition definition, string receipt)
    {
        public ProductDefinition definition { get; } = definition;

        public string receipt { get; } = receipt;

        public bool hasReceipt => !string.IsNullOrEmpty(receipt);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
    }

    /// <summary>The device's store account: the products it holds a purchase for.</summary>
    public class ProductCollection
    {
        private readonly List<Product> products = new();

        public Product[] all => products.ToArray();

        /// <summary>Not Unity's: a purchase made on the device, which only a test's own call adds.</summary>
        public void AddPurchase(string productId, ProductType type, string receipt)
        {
            products.RemoveAll(p => p.definition.id == productId);
            products.Add(new Product(new ProductDefinition(productId, type), receipt));
        }
    }

    /// <summary>Unity IAP's codeless listener, initialized with an empty store.</summary>
    public class CodelessIAPStoreListener
    {
        private sealed class StoreControllerStandIn : IStoreController
        {
            public ProductCollection products { get; } = new();
        }

        public static CodelessIAPStoreListener Instance { get; private set; } = new();

        public IStoreController StoreController { get; } = new StoreControllerStandIn();

        internal static void ResetState() => Instance = new CodelessIAPStoreListener();
    }
}
