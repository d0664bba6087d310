/*
 * Activates a running suite application or launches a new one for a module. Both public methods
 * get the running processes that match the configured module names. If none are running, they go
 * to LaunchNewApp. Otherwise they pick the process whose name matches the wanted module, or else
 * the first running one. They store the activation type and process id in shared settings in one
 * atomic update, then bring that process's window to the front. Any exception is caught and
 * logged, so callers never see a failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Quarefen.Notifications;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Modules;
using QuareFen.Windows;
using MSAppNS;
using MSAppNS.Installations;
using MSAppNS.Settings;
using MSAppNS.Utils;
using OfficeSuite.Settings;

namespace QuareFen.Notifications;

public class ModuleLauncher
{
    /// <summary>
    /// Process names that count as suite applications when checking what is running.
    /// </summary>
    private readonly IEnumerable<string> moduleNames;
    private readonly ISharedSettingsRepository settings;
    private readonly ILogger logger;

    public ModuleLauncher(IEnumerable<string> moduleNames, ISharedSettingsRepository settings, ILogger logger)
    {
        this.moduleNames = moduleNames;
        this.settings = settings;
        this.logger = logger;
    }
    
    public void LaunchLastUsedOrActivateRunning(ActivationProcessType activationType)
    {
        try
        {
            IEnumerable<Process> officeSuiteApps = AppActivationChecker.GetRunningOfficeSuiteApps(moduleNames);

            var appUsageSettings = settings.Read<IApplicationUsageSettings>();
            var lastUsedModule = appUsageSettings.LastUsedModule;

            // If no apps are running and the last-used module is blank, control falls to the else
            // branch. There First() throws on the empty sequence, the catch logs it, and nothing
            // is launched.
            if (officeSuiteApps.Count() == 0 && !string.IsNullOrWhiteSpace(lastUsedModule))
            {
                LaunchNewApp(lastUsedModule, activationType);
            }
            else
            {
                // A process whose name matches the last-used module is preferred. Any other
                // running suite app is used only as a fallback.
                Process appToActivate = officeSuiteApps.FirstOrDefault(app => app.ProcessName == lastUsedModule);

                if (appToActivate == null)
                {
                    appToActivate = officeSuiteApps.First();
                }

                // The activation type and process id are stored together in one atomic update, and
                // this happens before the window is brought to the front.
                settings.ReadWriteAtomic(activationProcessSettings =>
                {
                    activationProcessSettings.ActivationType = activationType;
                    activationProcessSettings.ActivatedProcessId = appToActivate.Id;
                });

                appToActivate.BringMainWindowToFront();
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex);
        }
    }

    public void LaunchOrActivateRunning(ActivationProcessType activationType, string moduleName)
    {
        try
        {
            IEnumerable<Process> officeSuiteApps = AppActivationChecker.GetRunningOfficeSuiteApps(moduleNames);

            // Unlike the last-used variant, this method launches even when moduleName is blank,
            // because launching depends only on no suite app running.
            if (officeSuiteApps.Count() == 0)
            {
                LaunchNewApp(moduleName, activationType);
            }
            else
            {
                Process appToActivate = officeSuiteApps.FirstOrDefault(app => app.ProcessName == moduleName);

                if (appToActivate == null) 
                {
                    appToActivate = officeSuiteApps.First();
                }

                settings.ReadWriteAtomic(activationProcessSettings =>
                {
                    activationProcessSettings.ActivationType = activationType;
                    activationProcessSettings.ActivatedProcessId = appToActivate.Id;
                });
                
                appToActivate.BringMainWindowToFront();
            }         
        }
        catch (Exception ex)
        {
            logger.LogError(ex);
        }        
    }

    /// <summary>
    /// Does nothing unless the installation check passes. Even then, it opens the module only for
    /// the TaskbarIcon and Notification activation types, each with a different dialog.
    /// </summary>
    private void LaunchNewApp(string moduleName, ActivationProcessType activationType)        
    {
        var module = new OfficeSuiteApplications().GetModule(moduleName);

        InstallationChecker installationChecker = new InstallationChecker(new QuarefenRegistries());

        bool isMobiOfficeInstalled = installationChecker.IsMobiOfficeInstalled();

        if (isMobiOfficeInstalled)
        {
            switch (activationType)
            {
                case ActivationProcessType.TaskbarIcon:
                    MSAppNS.InstanceRunner.Runner.OpenModuleWithExtendLicenseDialog(module);
                    break;

                case ActivationProcessType.Notification:
                    MSAppNS.InstanceRunner.Runner.OpenModuleWithWinbackPromoDialog(module);
                    break;
            }
        }
    }
}
