// Stand-in for the push messaging client (Firebase.Cloud.Messaging, QuareFen.Firebase.Listener,
// MSAppNS.Firebase): plain, the push service is not reached; each class holds what it is given, the
// listener never receives a message, and FirebaseLogger writes to its log4net log.
using System;
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.Components.GcmDriver;
using log4net;
using MSAppNS.MSConnect;
using QuareFen.Core.Contracts.Interfaces;

namespace Firebase.Cloud.Messaging
{
    public interface IFirebaseLog
    {
        void Error(string logText);
    }
}

namespace Firebase.Cloud.Messaging.Base
{
    public sealed class SequencedTaskRunner
    {
    }
}

namespace Firebase.Cloud.Messaging.Components.GcmDriver.Crypto
{
    public interface IKeyProvider
    {
    }

    public sealed class FcmKeyProvider : IKeyProvider
    {
    }

    public sealed class WebPushKeyProvider : IKeyProvider
    {
    }
}

namespace Firebase.Cloud.Messaging.Register
{
    public interface IRegister
    {
    }

    public sealed record RegisterToFcmConfig(string ApiKey, string AppId, string ProjectId);

    public sealed record FcmRegister(RegisterToFcmConfig Config, GCMTokenSender TokenSender) : IRegister;

    public sealed record FcmSubscribe(string SenderId, GCMTokenSender TokenSender) : IRegister;

    public sealed record WebPushApiRegister(string SenderId);

    public sealed record WebPushSubscription(WebPushApiRegister ApiRegister, WebPushInfoSender InfoSender) : IRegister;
}

namespace Firebase.Cloud.Messaging.Components.GcmDriver
{
    using Firebase.Cloud.Messaging.Components.GcmDriver.Crypto;
    using Firebase.Cloud.Messaging.Register;

    public interface ISenderId
    {
        string SenderId { get; }
    }

    public sealed class GcmBackoffPolicy
    {
    }

    public sealed record GCMClient(ISenderId SenderId, IRegister RegisteringTarget, SequencedTaskRunner TaskRunner, GcmBackoffPolicy BackoffPolicy,
        QuareFen.Firebase.Storage.GCMStore Store, IFirebaseLog Log, IKeyProvider KeyProvider);
}

namespace QuareFen.Firebase.Listener.EventArguments
{
    public enum SubscriptionChange
    {
        Created,
        Updated,
        Cancelled
    }

    public sealed class MsConnectSubscriptionEventArgs : EventArgs
    {
        public SubscriptionChange Change { get; init; }
        public long? SubscriptionId { get; init; }
        public string AccountId { get; init; }
        public bool IsAccountAnonymous { get; init; }
    }
}

namespace QuareFen.Firebase.Listener
{
    using QuareFen.Firebase.Listener.EventArguments;

    public interface IMsConnectNotificationListener : IDisposable
    {
        event EventHandler<MsConnectSubscriptionEventArgs> SubscriptionChanged;

        void Start();
    }

    public sealed class FirebaseListener : IMsConnectNotificationListener
    {
        private readonly GCMClient gcmClient;
        private readonly ILogger logger;

        public FirebaseListener(GCMClient gcmClient, SequencedTaskRunner taskRunner, ILogger logger)
        {
            this.gcmClient = gcmClient;
            this.logger = logger;
        }

        public event EventHandler<MsConnectSubscriptionEventArgs> SubscriptionChanged { add { } remove { } }

        public void Start() => logger.LogInfo($"The push service is not reached here; sender {gcmClient.SenderId.SenderId} is not registered.");

        public void Dispose()
        {
        }
    }
}

namespace MSAppNS.Firebase
{
    using global::Firebase.Cloud.Messaging;

    public class FirebaseLogger : IFirebaseLog
    {
        private readonly ILog logger;

        public FirebaseLogger(ILog logger)
        {
            this.logger = logger;
        }

        public virtual void Error(string logText) => logger.Error(logText);
    }

    public sealed class GcmClientConfiguration : ISenderId
    {
        public string SenderId => AppConfiguration.GcmSenderId;
    }

    public sealed class WebPushClientConfiguration : ISenderId
    {
        public string SenderId => AppConfiguration.WebPushSenderId;
    }

    public sealed class FirebaseSenderId : ISenderId
    {
        public string SenderId => AppConfiguration.FirebaseSenderId;
    }
}
