// Stand-in for the maker's analytics libraries (TalreLin.Analytics, DragonBox.Analytics), which can't be had here: events go to the log.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TalreLin.Analytics
{
    public interface IAnalytics
    {
        void LogEvent(string eventName, Dictionary<string, object> parameters = null);
        void SetUserProperty(string name, object value);
    }
}

namespace DragonBox.Analytics
{
    public interface IAnalytics : TalreLin.Analytics.IAnalytics
    {
    }

    /// <summary>
    /// Writes each event as "Analytics event: name {k=v, ...}" (no braces without parameters) and
    /// each user property as "Analytics user property: name=value".
    /// </summary>
    public class LogAnalytics : IAnalytics
    {
        public void LogEvent(string eventName, Dictionary<string, object> parameters)
        {
            var message = "Analytics event: " + eventName;
            if (parameters != null && parameters.Count > 0)
            {
                message += " {" + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)) + "}";
            }

            Debug.Log(message);
        }

        public void SetUserProperty(string name, object value)
        {
            Debug.Log("Analytics user property: " + name + "=" + value);
        }
    }
}
