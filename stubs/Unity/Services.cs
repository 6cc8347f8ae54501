// Stand-in for Unity's CrashReportHandler, UnityEngine.Assertions and Unity Gaming Services core (they can't be had here): crash metadata kept in memory, assertions that throw, services initialization.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.CrashReportHandler
{
    public static class CrashReportHandler
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<string, string> metadata = new Dictionary<string, string>();

        public static void SetUserMetadata(string key, string value)
        {
            lock (gate)
            {
                if (value == null)
                {
                    metadata.Remove(key);
                }
                else
                {
                    metadata[key] = value;
                }
            }
        }

        public static string GetUserMetadata(string key)
        {
            lock (gate)
            {
                return metadata.TryGetValue(key, out var value) ? value : null;
            }
        }

        internal static void ResetState()
        {
            lock (gate)
            {
                metadata.Clear();
            }
        }
    }
}

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        private readonly string userMessage;

        public AssertionException(string message, string userMessage) : base(message)
        {
            this.userMessage = userMessage;
        }

        public override string Message => userMessage == null ? base.Message : base.Message + "\n" + userMessage;
    }

    public static class Assert
    {
        public static void IsTrue(bool condition)
        {
            IsTrue(condition, null);
        }

        public static void IsTrue(bool condition, string message)
        {
            if (!condition)
            {
                throw new AssertionException("Assertion failure. Value was False\nExpected: True", message);
            }
        }

        public static void IsFalse(bool condition)
        {
            IsFalse(condition, null);
        }

        public static void IsFalse(bool condition, string message)
        {
            if (condition)
            {
                throw new AssertionException("Assertion failure. Value was True\nExpected: False", message);
            }
        }

        public static void IsNotNull<T>(T value) where T : class
        {
            IsNotNull(value, null);
        }

        public static void IsNotNull<T>(T value, string message) where T : class
        {
            bool isNull = value is Object unityObject ? !unityObject : value == null;
            if (isNull)
            {
                throw new AssertionException("Assertion failure. Value was Null\nExpected: Value was not Null", message);
            }
        }

        public static void AreEqual<T>(T expected, T actual)
        {
            AreEqual(expected, actual, null);
        }

        public static void AreEqual<T>(T expected, T actual, string message)
        {
            if (!EqualityComparer<T>.Default.Equals(expected, actual))
            {
                throw new AssertionException("Assertion failure. Values are not equal.\nExpected: " + expected + " == " + actual, message);
            }
        }
    }
}

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initializing,
        Initialized,
    }

    public class InitializationOptions
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public InitializationOptions SetOption(string key, string value)
        {
            Values[key] = value;
            return this;
        }
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        internal static InitializationOptions Options { get; private set; }

        public static Task InitializeAsync()
        {
            return InitializeAsync(null);
        }

        /// <summary>Nothing to reach here: the services are ready once their options are taken.</summary>
        public static Task InitializeAsync(InitializationOptions options)
        {
            Options = options ?? new InitializationOptions();
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }

        internal static void ResetState()
        {
            State = ServicesInitializationState.Uninitialized;
            Options = null;
        }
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
            return self.SetOption("com.unity.services.core.environment-name", environmentName);
        }
    }
}
