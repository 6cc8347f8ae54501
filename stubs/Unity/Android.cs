// Stand-in for Unity's AndroidJavaClass/AndroidJavaObject (there is no Android device here): records every call, returns objects for getInstance and currentActivity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AndroidJavaObject : IDisposable
    {
        private static readonly object gate = new object();
        private static readonly List<(string target, string member, object[] args)> calls = new List<(string, string, object[])>();
        private static readonly Dictionary<(string, string), object> statics = new Dictionary<(string, string), object>();

        private readonly string className;

        public AndroidJavaObject(string className, params object[] args)
        {
            this.className = className;
            Record(className, "<init>", args);
        }

        private protected AndroidJavaObject(string className, bool record)
        {
            this.className = className;
        }

        /// <summary>Every call made through the bridge: the Java class, the member, the arguments.</summary>
        public static IReadOnlyList<(string target, string member, object[] args)> Calls
        {
            get
            {
                lock (gate)
                {
                    return calls.ToArray();
                }
            }
        }

        private static void Record(string target, string member, object[] args)
        {
            lock (gate)
            {
                calls.Add((target, member, args ?? new object[0]));
            }
        }

        internal static void ResetState()
        {
            lock (gate)
            {
                calls.Clear();
                statics.Clear();
            }
        }

        public void Call(string methodName, params object[] args)
        {
            Record(className, methodName, args);
        }

        public ReturnType Call<ReturnType>(string methodName, params object[] args)
        {
            Record(className, methodName, args);
            return default;
        }

        public void CallStatic(string methodName, params object[] args)
        {
            Record(className, methodName, args);
        }

        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args)
        {
            Record(className, methodName, args);
            if (methodName == "getInstance" && typeof(ReturnType) == typeof(AndroidJavaObject))
            {
                return (ReturnType)(object)new AndroidJavaObject(className, false);
            }
            return default;
        }

        public FieldType GetStatic<FieldType>(string fieldName)
        {
            Record(className, fieldName, null);
            lock (gate)
            {
                if (statics.TryGetValue((className, fieldName), out var value) && value is FieldType typed)
                {
                    return typed;
                }
            }
            if (fieldName == "currentActivity" && typeof(FieldType) == typeof(AndroidJavaObject))
            {
                return (FieldType)(object)new AndroidJavaObject("com.unity3d.player.UnityPlayerActivity", false);
            }
            return default;
        }

        public void SetStatic<FieldType>(string fieldName, FieldType val)
        {
            Record(className, fieldName, new object[] { val });
            lock (gate)
            {
                statics[(className, fieldName)] = val;
            }
        }

        public void Dispose()
        {
        }

        public override string ToString()
        {
            return className;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className, false)
        {
        }
    }
}
