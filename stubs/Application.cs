// Stand-in for the suite's application services (QuareFen.Diagnostics, MSAppNS.Partners, OfficeSuite,
// QuareFen.Wpf.Utils): one instance per user through a named mutex, the OEM partner the installer wrote in
// the registry, the process registry, what is disposed at shutdown, and the WPF dispatcher.
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;
using MSAppNS.Installations;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Diagnostics
{
    public sealed class ServiceApplication : IDisposable
    {
        private readonly Mutex mutex;
        private readonly bool isFirstInstance;

        public ServiceApplication(string instanceName)
        {
            mutex = new Mutex(true, instanceName, out isFirstInstance);
        }

        public bool IsAlreadyRunning() => !isFirstInstance;

        public void Dispose() => mutex.Dispose();
    }

    /// <summary>The suite's record of its running processes; the notifier only asks for it.</summary>
    public sealed class ProcessRegistry : IProcessRegistry
    {
    }
}

namespace MSAppNS.Partners
{
    public enum PartnerName
    {
        Asus
    }

    public interface IPartnerProvider
    {
        bool TryProvide(out PartnerName partnerName);
    }

    /// <summary>The partner that an OEM installation wrote as "Partner" under the suite's install key.</summary>
    public sealed class PartnerProvider : IPartnerProvider
    {
        public bool TryProvide(out PartnerName partnerName)
        {
            partnerName = default;
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using var key = Registry.CurrentUser.OpenSubKey(QuarefenRegistries.OfficeInstallKey) ?? Registry.LocalMachine.OpenSubKey(QuarefenRegistries.OfficeInstallKey);
            return Enum.TryParse(key?.GetValue("Partner") as string, ignoreCase: true, out partnerName);
        }
    }
}

namespace OfficeSuite
{
    /// <summary>What the program disposes when it shuts down.</summary>
    public sealed class ApplicationShutDownDisposables : List<IDisposable>, IDisposable
    {
        public void Dispose() => ForEach(disposable => disposable.Dispose());
    }
}

namespace QuareFen.Wpf.Utils
{
    public sealed class WpfDispatcher : IDispatcher
    {
        public void Invoke(Action action) => System.Windows.Application.Current.Dispatcher.Invoke(action);
    }
}
