// Stand-in for the suite's shared settings (OfficeSuite.Settings): each settings interface is kept in a JSON
// file of its own in the settings folder; each write, the program's or another app's, that moves the file's last
// write time forward is told once to the subscribers of that interface, with the values that changed, or all
// of its values when it repeats them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using MSAppNS.Settings;
using QuareFen.Configuration.LocalStorageSettings;

namespace OfficeSuite.Settings
{
    public interface ISharedSettingsRepository
    {
        T Read<T>() where T : class;

        void ReadWriteAtomic<T>(Action<T> readWrite) where T : class;

        IDisposable SubscribeForNotifications<T>(Action<IEnumerable<string>> propertiesChanged, SynchronizationContext synchronizationContext = null) where T : class;
    }

    /// <summary>The writes whose lambda names no settings interface: the properties it sets tell which one.</summary>
    public static class SharedSettingsRepositoryExtensions
    {
        public static void ReadWriteAtomic(this ISharedSettingsRepository repository, Action<ISubscriptionNotificationSettings> readWrite) => repository.ReadWriteAtomic<ISubscriptionNotificationSettings>(readWrite);

        public static void ReadWriteAtomic(this ISharedSettingsRepository repository, Action<ICustomPromoNotificationSettings> readWrite) => repository.ReadWriteAtomic<ICustomPromoNotificationSettings>(readWrite);

        public static void ReadWriteAtomic(this ISharedSettingsRepository repository, Action<IActivationProcessSettings> readWrite) => repository.ReadWriteAtomic<IActivationProcessSettings>(readWrite);
    }

    public sealed class SharedSettingsRepository : ISharedSettingsRepository
    {
        private readonly string directory;
        private readonly FileSystemWatcher watcher;
        private readonly List<(Type Type, Action<IEnumerable<string>> Handler, SynchronizationContext Context)> subscriptions = new();
        private readonly Dictionary<Type, Dictionary<string, object>> notifiedValues = new();
        private readonly Dictionary<Type, DateTime> notifiedWriteTimes = new();

        public SharedSettingsRepository(string directory)
        {
            this.directory = directory;
            Directory.CreateDirectory(directory);

            // The suite's apps write the same files: their writes are told to the subscribers too.
            watcher = new FileSystemWatcher(directory, "*.json") { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName };
            watcher.Changed += (_, e) => NotifyChanges(e.Name);
            watcher.Renamed += (_, e) => NotifyChanges(e.Name);
            watcher.EnableRaisingEvents = true;
        }

        public T Read<T>() where T : class
        {
            lock (subscriptions)
            {
                return SettingsProxy.Create<T>(Load(typeof(T)));
            }
        }

        public void ReadWriteAtomic<T>(Action<T> readWrite) where T : class
        {
            lock (subscriptions)
            {
                var values = Load(typeof(T));
                readWrite(SettingsProxy.Create<T>(values));

                var temporaryPath = GetPath(typeof(T)) + ".tmp";
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(values));
                File.Move(temporaryPath, GetPath(typeof(T)), overwrite: true);
            }

            NotifyChanges(Path.GetFileName(GetPath(typeof(T))));
        }

        public IDisposable SubscribeForNotifications<T>(Action<IEnumerable<string>> propertiesChanged, SynchronizationContext synchronizationContext = null) where T : class
        {
            var subscription = (typeof(T), propertiesChanged, synchronizationContext);
            lock (subscriptions)
            {
                subscriptions.Add(subscription);
                if (notifiedValues.TryAdd(typeof(T), Load(typeof(T))))
                {
                    notifiedWriteTimes[typeof(T)] = File.GetLastWriteTimeUtc(GetPath(typeof(T)));
                }
            }

            return new Unsubscriber(() =>
            {
                lock (subscriptions)
                {
                    subscriptions.Remove(subscription);
                }
            });
        }

        private string GetPath(Type settingsType) => Path.Combine(directory, settingsType.FullName + ".json");

        /// <summary>Tells the subscribers of the settings in the file of a write after the one they were told last.</summary>
        private void NotifyChanges(string fileName)
        {
            string[] changed;
            (Type Type, Action<IEnumerable<string>> Handler, SynchronizationContext Context)[] subscribers;
            lock (subscriptions)
            {
                var type = notifiedValues.Keys.FirstOrDefault(settingsType => Path.GetFileName(GetPath(settingsType)) == fileName);
                if (type == null)
                {
                    return;
                }

                var writeTime = File.GetLastWriteTimeUtc(GetPath(type));
                if (writeTime <= notifiedWriteTimes[type])
                {
                    return;
                }

                Dictionary<string, object> values;
                try
                {
                    values = Load(type);
                }
                catch (Exception e) when (e is IOException or JsonException)
                {
                    return; // still being written: its next event tells
                }

                changed = values.Keys.Where(name => !Equals(notifiedValues[type][name], values[name])).ToArray();
                if (changed.Length == 0)
                {
                    changed = values.Keys.ToArray();
                }

                notifiedValues[type] = values;
                notifiedWriteTimes[type] = writeTime;
                subscribers = subscriptions.Where(subscription => subscription.Type == type).ToArray();
            }

            foreach (var (_, handler, context) in subscribers)
            {
                if (context == null)
                {
                    handler(changed);
                }
                else
                {
                    context.Post(_ => handler(changed), null);
                }
            }
        }

        private Dictionary<string, object> Load(Type settingsType)
        {
            var values = new Dictionary<string, object>();
            var path = GetPath(settingsType);
            var stored = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) : new();

            foreach (var property in settingsType.GetProperties())
            {
                values[property.Name] = stored.TryGetValue(property.Name, out var value)
                    ? value.Deserialize(property.PropertyType)
                    : property.GetCustomAttribute<DefaultValueAttribute>()?.Value
                        ?? (property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null);
            }

            return values;
        }

        private sealed class Unsubscriber(Action unsubscribe) : IDisposable
        {
            public void Dispose() => unsubscribe();
        }
    }

    /// <summary>Implements a settings interface over a dictionary of its values.</summary>
    public class SettingsProxy : DispatchProxy
    {
        private Dictionary<string, object> values;

        internal static T Create<T>(Dictionary<string, object> values) where T : class
        {
            var proxy = DispatchProxy.Create<T, SettingsProxy>();
            ((SettingsProxy)(object)proxy).values = values;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var name = targetMethod.Name.Substring("get_".Length);
            if (targetMethod.Name.StartsWith("set_"))
            {
                values[name] = args[0];
                return null;
            }

            return values[name];
        }
    }
}
