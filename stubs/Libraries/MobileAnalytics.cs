// Stands in for Amazon Mobile Analytics (AWSSDK.MobileAnalytics, MobileAnalyticsManager) and
// Amazon Cognito credentials: the app's analytics events are written to the device log.
using System.Collections.Generic;
using System.Linq;
using Amazon.CognitoIdentity;

namespace Amazon.CognitoIdentity
{
    public class CognitoAWSCredentials
    {
        public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
        {
            IdentityPoolId = identityPoolId;
        }

        public string IdentityPoolId { get; }
    }
}

namespace Amazon.MobileAnalytics.MobileAnalyticsManager
{
    public class MobileAnalyticsManagerConfig
    {
        public bool AllowUseDataNetwork { get; set; }
    }

    public class CustomEvent
    {
        internal readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();

        public CustomEvent(string eventType)
        {
            EventType = eventType;
        }

        public string EventType { get; }

        public void AddAttribute(string attributeName, string attributeValue) => Attributes[attributeName] = attributeValue;
    }

    public class MobileAnalyticsManager
    {
        static readonly Dictionary<string, MobileAnalyticsManager> Instances = new Dictionary<string, MobileAnalyticsManager>();
        readonly string _appId;

        MobileAnalyticsManager(string appId)
        {
            _appId = appId;
        }

        /// <summary>One manager per app id.</summary>
        public static MobileAnalyticsManager GetOrCreateInstance(string appId, CognitoAWSCredentials credentials, RegionEndpoint regionEndpoint, MobileAnalyticsManagerConfig maConfig)
        {
            lock (Instances)
            {
                return Instances.TryGetValue(appId, out var m) ? m : Instances[appId] = new MobileAnalyticsManager(appId);
            }
        }

        /// <summary>
        /// Events are written to the log at once rather than queued and sent to the analytics
        /// service, and the credentials, region and config given at creation are ignored.
        /// </summary>
        public void RecordEvent(CustomEvent theEvent) =>
            Android.Util.Log.Info("MobileAnalytics", $"{_appId}: {theEvent.EventType}" +
                string.Concat(theEvent.Attributes.Select(a => $" {a.Key}={a.Value}")));
    }
}
