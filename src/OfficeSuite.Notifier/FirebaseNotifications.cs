/*
 * Listens for push notifications about subscription changes. Setup must run before events arrive.
 * It migrates the GCM SQLite database, opens a handle on the database file that is held until
 * disposal, builds a Firebase listener for the configured notification mode, routes its
 * SubscriptionChanged event through a debouncer, and starts the listener. Events for other
 * accounts are dropped. Each debounced batch refreshes the purchase unless a refresh is already
 * running, then writes the latest created or updated subscription id into shared settings. Dispose
 * releases the file handle, the debouncer and the listener.
 */
#region Using Directives

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using QuareFen.Core;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Firebase.Listener;
using QuareFen.Firebase.Listener.EventArguments;
using QuareFen.Firebase.Storage;
using QuareFen.Firebase.Storage.Migrations;
using QuareFen.MSConnect;
using QuareFen.Notifications.Firebase;
using QuareFen.Storage.SQLite;
using QuareFen.Storage.SQLite.Implementation;
using QuareFen.Storage.SQLite.Migrations;
using QuareFen.Telemetry;
using MSAppNS.TagManager;
using MSAppNS.TagManager.Providers;
using MSAppNS;
using MSAppNS.Settings;
using OfficeSuite.MSConnect.Exceptions;
using OfficeSuite.Settings;

#endregion

namespace OfficeSuite.Notifier
{
	public class FirebaseNotifications : IDisposable
	{
		private readonly ILogger logger;
		private readonly IFireBaseConfig configProvider;
		private readonly FirebaseLoggerFactory firebaseLoggerFactory;
		private readonly IMSConnectService msConnectService;
		private readonly ITelemetry telemetry;
		/// <summary>
		/// Set by LockGCMDbFile and released only in Dispose.
		/// </summary>
		private SafeHandle? gcmDbFileHandle;
		private IMsConnectNotificationListener? msConnectNotificationListener;
		private MessagesDebouncer<MsConnectSubscriptionEventArgs> subscriptionMessagesDebouncer;
		/// <summary>
		/// True while RefreshPurchase is being awaited, so that a later batch skips the refresh
		/// instead of starting a second one.
		/// </summary>
		private bool isRefreshingPurchase = false;
		private bool disposed;
		private ISharedSettingsRepository sharedSettingsRepository;

		public FirebaseNotifications(
			ILogger logger,
			IDispatcher dispatcher,
			IFireBaseConfig configProvider,
			FirebaseLoggerFactory firebaseLoggerFactory,
			IMSConnectService msConnectService,
			ISharedSettingsRepository sharedSettingsRepository)
		{
			this.logger = logger;
			this.configProvider = configProvider;
			this.firebaseLoggerFactory = firebaseLoggerFactory;
			this.msConnectService = msConnectService;
			// Built with the dispatcher. Batched events come back through its ExecuteAction event.
			subscriptionMessagesDebouncer = new(dispatcher);
			this.sharedSettingsRepository = sharedSettingsRepository;
		}

		public void Setup()
		{
			// OpenHandle uses OPEN_EXISTING, so the database file must exist before the lock is
			// taken. The migrations run first.
			SetupDBMigrations(logger);

			LockGCMDbFile();

			var notificationMode = configProvider.GetNotificationMode();
			msConnectNotificationListener = CreateFirebaseListener(notificationMode);
			// Both handlers are attached before Start, so the first events are not missed.
			msConnectNotificationListener.SubscriptionChanged += MsConnectNotificationListenerSubscriptionChanged;

			subscriptionMessagesDebouncer.ExecuteAction += SubscriptionMessagesDebouncerExecuteAction;
			msConnectNotificationListener.Start();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected void Dispose(bool disposing)
		{
			// The flag makes every Dispose call after the first do nothing.
			if (!disposed)
			{
				if (disposing)
				{
					gcmDbFileHandle?.Dispose();

					subscriptionMessagesDebouncer?.Dispose();
					msConnectNotificationListener?.Dispose();
				}

				disposed = true;
			}
		}

		private void SetupDBMigrations(ILogger logger)
		{
			var migrationConnectionProvider = new SQLiteDbMigrationConnectionProvider();
			var migrationService = new MigrationService(migrationConnectionProvider, logger);
			var gcmMigrationsScriptLoader = new GcmMigrationsScriptLoader();
			var gcmConnectionString = GetGcmDbConnectionString();
			var databaseDefinitionsProvider = new GcmDatabaseDefinitionsProvider(gcmMigrationsScriptLoader, gcmConnectionString);
			var migrationsExecutor = new MigrationsExecutor(migrationService, databaseDefinitionsProvider);
			migrationsExecutor.Migrate();
		}

		private void LockGCMDbFile()
		{
			// The file is opened read-only with FileShare.ReadWrite. Other handles can still read
			// and write the database, but because delete sharing is not granted, the file cannot
			// be deleted or renamed while this handle is open.
			gcmDbFileHandle = OpenHandle(
				PathConstants.GcmDbFile,
				NativeWrappers.Kernel32.GENERIC_READ,
				FileShare.ReadWrite,
				false);
		}

		private string GetGcmDbConnectionString()
		{
			var connectionString = new ConnectionStringBuilder();
			return connectionString.GetConnectionString(PathConstants.GcmDbFile, ConnectionOptions.Default);
		}

		/// <exception cref="COMException"></exception>
		private SafeFileHandle OpenHandle(
		   string path,
		   uint accessFlags,
		   FileShare fileShare,
		   bool isDirectory)
		{
			// CreateFile needs FILE_FLAG_BACKUP_SEMANTICS to open a directory. Files get no extra
			// attributes.
			uint attributes = isDirectory ? NativeWrappers.Kernel32.FILE_FLAG_BACKUP_SEMANTICS : 0u;
			// OPEN_EXISTING makes the call fail, rather than create the file, when the file is
			// missing.
			var fileHandle = NativeWrappers.Kernel32.CreateFile(
				path,
				accessFlags,
				fileShare,
				IntPtr.Zero,
				NativeWrappers.Kernel32.OPEN_EXISTING,
				attributes,
				IntPtr.Zero);

			if (fileHandle.IsInvalid)
			{
				// The last Win32 error is converted to an HRESULT and thrown as the matching .NET
				// exception, so a failed open stops Setup.
				Marshal.ThrowExceptionForHR(
					Marshal.GetHRForLastWin32Error());
			}

			return fileHandle;
		}

		private IMsConnectNotificationListener CreateFirebaseListener(NotificationMode notificationMode)
		{
			logger.LogInfo($"Notification mode {notificationMode}");
			var connectionString = GetGcmDbConnectionString();
			var firebaseLogger = firebaseLoggerFactory.Create();
			// The store uses the same connection string that the migrations ran against.
			var gcmStore = new GCMStore(new GcmDbContextFactory(connectionString), firebaseLogger);

			// A single task runner is shared by the GCM client and the listener, so both queue
			// work on the same sequence.
			var sequencedTaskRunner = new Firebase.Cloud.Messaging.Base.SequencedTaskRunner();

			Firebase.Cloud.Messaging.Components.GcmDriver.ISenderId senderId;
			Firebase.Cloud.Messaging.Register.IRegister registeringTarget;
			Firebase.Cloud.Messaging.Components.GcmDriver.Crypto.IKeyProvider keyProvider;

			// Gcm and WebPush each get their own sender id, registration target and key provider.
			// Any other mode falls to the default branch, which registers through FcmRegister
			// using the Firebase web app's API key, app id and project id.
			switch (notificationMode)
			{
				case NotificationMode.Gcm:
				{
					senderId = new MSAppNS.Firebase.GcmClientConfiguration();

					var fcmTokenSender = new MSAppNS.MSConnect.GCMTokenSender(
						msConnectService.Api);
					registeringTarget = new Firebase.Cloud.Messaging.Register.FcmSubscribe(
						senderId.SenderId,
						fcmTokenSender);
					keyProvider = new Firebase.Cloud.Messaging.Components.GcmDriver.Crypto.FcmKeyProvider();
					break;
				}

				case NotificationMode.WebPush:
				{
					senderId = new MSAppNS.Firebase.WebPushClientConfiguration();

					// WebPush registers through its own API register and reports the result
					// through WebPushInfoSender instead of GCMTokenSender.
					var webPushApiRegister = new Firebase.Cloud.Messaging.Register.WebPushApiRegister(senderId.SenderId);
					var webPushTokenSender = new MSAppNS.MSConnect.WebPushInfoSender(msConnectService.Api);
					registeringTarget = new Firebase.Cloud.Messaging.Register.WebPushSubscription(
						webPushApiRegister,
						webPushTokenSender);

					keyProvider = new Firebase.Cloud.Messaging.Components.GcmDriver.Crypto.WebPushKeyProvider();
					break;
				}

				default:
				{
					senderId = new MSAppNS.Firebase.FirebaseSenderId();

					var registerFcmConfig = new Firebase.Cloud.Messaging.Register.RegisterToFcmConfig(
						MSAppNS.AppConfiguration.FirebaseWebAppConfig.ApiKey,
						MSAppNS.AppConfiguration.FirebaseWebAppConfig.AppID,
						MSAppNS.AppConfiguration.FirebaseWebAppConfig.ProjectID);

					var gcmTokenSender = new MSAppNS.MSConnect.GCMTokenSender(
						msConnectService.Api);
					registeringTarget = new Firebase.Cloud.Messaging.Register.FcmRegister(
						registerFcmConfig,
						gcmTokenSender);
					keyProvider = new Firebase.Cloud.Messaging.Components.GcmDriver.Crypto.FcmKeyProvider();
					break;
				}
			}

			var gcmClient = new Firebase.Cloud.Messaging.Components.GcmDriver.GCMClient(
				senderId,
				registeringTarget,
				sequencedTaskRunner,
				new Firebase.Cloud.Messaging.Components.GcmDriver.GcmBackoffPolicy(),
				gcmStore,
				firebaseLogger,
				keyProvider);
			return new FirebaseListener(
				gcmClient,
				sequencedTaskRunner,
				this.logger);
		}

		private void MsConnectNotificationListenerSubscriptionChanged(object sender, MsConnectSubscriptionEventArgs e)
		{
			logger.LogInfo($"Notification for subscription change received: '{e.Change}'. Subscription id: '{e.SubscriptionId?.ToString() ?? "none"}'. Account id: '{e.AccountId}'.");

			// Events for anonymous accounts always pass. Other events pass only when their account
			// id equals the signed-in user's account.
			if (e.IsAccountAnonymous || msConnectService.User.Account == e.AccountId)
			{
				subscriptionMessagesDebouncer.MessageReceived(e);
			}
			else
			{
				logger.LogInfo($"The notification is not relevant for the current account.");
			}
		}

		private async void SubscriptionMessagesDebouncerExecuteAction(object sender, DebouncerExecuteActionEventArgs<MsConnectSubscriptionEventArgs> e)
		{
			// The last Created or Updated item in the batch wins. A batch of Created 5 followed by
			// Updated 7 gives 7, and a batch with neither kind gives null.
			var subscriptionId = e.Items
				.LastOrDefault(item => item.Change is SubscriptionChange.Created or SubscriptionChange.Updated)
				?.SubscriptionId;

			logger.LogInfo($"Subscription change notification handled. Subscription id passed on: '{subscriptionId?.ToString() ?? "none"}'.");

			// Refresh purchase might take too long.
			// If refreshing the purchase is not needed, do not wait for that and let the subscription created notification be sent.
			if (isRefreshingPurchase)
			{
				// A refresh is already running, so the id is written immediately without waiting
				// for it.
				NotifyForSubscriptionCreationIfNeeded(subscriptionId);
			}
			else
			{
				// The flag is set before the await, so batches that arrive during the refresh take
				// the branch above.
				isRefreshingPurchase = true;

				// Refreshing the purchase via notification.
				// The purchase will be refreshed before the subscription created notification is sent.
				try
				{
					await msConnectService.RefreshPurchase();
				}
				catch (ServerUnavailableException)
				{
					//catch exeption not to show user an exception for refreshing purchase because this is additional background refresh
				}
				catch (Exception ex)
				{
					// Only failures other than ServerUnavailableException are logged. In every
					// case the subscription id is still written below.
					logger.LogError("Refresh user purchase from notification failed.", ex);
				}
				finally
				{
					// Reset in finally, so a failed refresh does not block later refreshes.
					isRefreshingPurchase = false;
				}

				NotifyForSubscriptionCreationIfNeeded(subscriptionId);
			}
		}

		private void NotifyForSubscriptionCreationIfNeeded(long? subscriptionId)
		{
			// This signals to O.S. for sending a MS Connect Created event and showing the "O.S. is successfully activated!" notification.
			if (subscriptionId is not null)
			{
				// Nothing is written for a null id. Otherwise the value is stored in shared
				// settings in one atomic update.
				sharedSettingsRepository.ReadWriteAtomic(notificationSettings => notificationSettings.SubscriptionId = subscriptionId.Value);
			}
		}
	}
}
