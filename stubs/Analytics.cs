// Stand-in for the suite's Google Analytics 4 client (MSAppNS.Utils.Analytics): plain, each event goes to the log.
using System;
using QuareFen.Logging;

namespace MSAppNS.Utils.Analytics
{
    public enum TriggeredBySource
    {
        Office,
        CompleteOrderNotification
    }

    /// <summary>One user flow, from the hint shown to what the user did with it.</summary>
    public sealed class GA4UserFlowData
    {
        public GA4UserFlowData(string source, TriggeredBySource triggeredBy)
        {
            Source = source;
            TriggeredBy = triggeredBy;
        }

        public string Source { get; }

        public TriggeredBySource TriggeredBy { get; }

        public Guid TrackingId { get; } = Guid.NewGuid();

        public override string ToString() => $"{Source} ({TriggeredBy}, {TrackingId})";
    }

    public interface IGA4Analytics
    {
        void TrackNotification(string notification, string action, string folder, string extension);
        void TrackPremiumHintShown(GA4UserFlowData userFlowData);
        void TrackPremiumHintShown(GA4UserFlowData userFlowData, bool hasTrial);
        void TrackPremiumHintClicked(GA4UserFlowData userFlowData, TimeSpan shownFor);
        void TrackPremiumHintClicked(GA4UserFlowData userFlowData, bool hasTrial, TimeSpan shownFor);
    }

    public sealed class GA4Analytics : IGA4Analytics
    {
        private const string TAG = "GA4";

        public void TrackNotification(string notification, string action, string folder, string extension) =>
            Log.WriteRelease(TAG, $"notification {notification}: {action}, folder '{folder}', extension '{extension}'");

        public void TrackPremiumHintShown(GA4UserFlowData userFlowData) => Log.WriteRelease(TAG, $"premium hint shown: {userFlowData}");

        public void TrackPremiumHintShown(GA4UserFlowData userFlowData, bool hasTrial) => Log.WriteRelease(TAG, $"premium hint shown: {userFlowData}, trial: {hasTrial}");

        public void TrackPremiumHintClicked(GA4UserFlowData userFlowData, TimeSpan shownFor) => Log.WriteRelease(TAG, $"premium hint clicked after {shownFor}: {userFlowData}");

        public void TrackPremiumHintClicked(GA4UserFlowData userFlowData, bool hasTrial, TimeSpan shownFor) =>
            Log.WriteRelease(TAG, $"premium hint clicked after {shownFor}: {userFlowData}, trial: {hasTrial}");
    }
}
