/*
 * Tests how the factory loads the component and how its configuration is saved and read back.
 * FactoryTests checks the default deployment, and GetInstance's errors for a broken deployment
 * until it is mended. ConfigurationTests covers local, remote and default configuration, the
 * monitor settings object and the list of securable operations. The base class gives each test a
 * fresh configuration folder, so saved values do not carry over between tests.
 */
using System;
using TrackIt.Core.Configuration;
using TrackIt.Core.Security;
using TrackIt.Framework.ErrorHandling;
using Xunit;

namespace TrackIt.Business.ChangeManagement.Tests
{
    public class FactoryTests : ComponentTestBase
    {
        [Fact]
        public void GetInstance_LoadsTheServiceOverItsSecureDelegator()
        {
            ChangeManagementService service = Assert.IsType<ChangeManagementService>(Service);
            Assert.IsType<ChangeManagementSecureDelegator>(service.SecureDelegator);
            // No observer class is configured by default, so no observer is loaded.
            Assert.Null(service.Observer);
            Assert.Equal("ChangeManagement", ChangeManagementFactory.GetInstanceInformation().ComponentName);
        }

        [Fact]
        public void GetInstance_RefusesABadDeploymentAndLoadsTheServiceOfTheConfiguredNamespaceOnceMended()
        {
            SaveDeployment("", "");
            // The factory is reset so that its next call reads the empty deployment just saved.
            ResetFactory();
            ConfigurationException empty = Assert.Throws<ConfigurationException>(() => ChangeManagementFactory.GetInstance(Granted));
            Assert.Same(ConfigurationErrorCode.ConfigurationBoostrapError, empty.ErrorCode);
            Assert.Contains("Implementation class not specified", empty.Message);

            // No ResetFactory call precedes this save or the later ones: the test expects a call
            // after a failed one to read the newly saved deployment. A type name with no assembly
            // name gives the component initialization error rather than a configuration error.
            SaveDeployment("TrackIt.Business.ChangeManagement.ChangeManagementService", "");
            ChangeManagementException noAssembly = Assert.Throws<ChangeManagementException>(() => ChangeManagementFactory.GetInstance(Granted));
            Assert.Same(ErrorCode.ComponentInitializationError, noAssembly.ErrorCode);

            // The implementation class is valid here, so the error comes from the observer type,
            // whose name the message carries.
            SaveDeployment("TrackIt.Business.ChangeManagement.ChangeManagementService, TrackIt.Business.ChangeManagement", "No.Such.Observer, Nowhere");
            ConfigurationException noObserver = Assert.Throws<ConfigurationException>(() => ChangeManagementFactory.GetInstance(Granted));
            Assert.Contains("No.Such.Observer", noObserver.Message);

            // A type name that differs from the service's, in the same namespace and assembly,
            // still loads ChangeManagementService.
            SaveDeployment("TrackIt.Business.ChangeManagement.AnyWrapper, TrackIt.Business.ChangeManagement", "");
            Assert.IsType<ChangeManagementService>(ChangeManagementFactory.GetInstance(Granted));
        }
    }

    public class ConfigurationTests : ComponentTestBase
    {
        [Fact]
        public void ComponentConfiguration_SavedValuesAreReadBackAndDefaultsStay()
        {
            ConfigurationSection configuration = ChangeManagement.Configuration;
            configuration.GetSubsection("RequestForChangeMonitor").SetParameterAttributeValue("monitoringCycle", "thresholdHours", "5");
            ChangeManagement.SaveConfiguration(configuration);
            // The remote configuration is a separate store: its observerClass is saved here, yet
            // the local one still reads back empty.
            ConfigurationSection remote = ChangeManagement.RemoteConfiguration;
            remote.SetParameterAttributeValue("deployment", "observerClass", "Remote.Observer");
            ChangeManagement.SaveRemoteConfiguration(remote);

            Assert.Equal("5", ChangeManagement.Configuration.GetSubsection("RequestForChangeMonitor").GetAttributeValue("monitoringCycle", "thresholdHours"));
            Assert.Equal("", ChangeManagement.Configuration.GetAttributeValue("deployment", "observerClass"));
            Assert.Equal("Remote.Observer", ChangeManagement.RemoteConfiguration.GetAttributeValue("deployment", "observerClass"));
            // The defaults are not touched by the save: thresholdHours is still 0 there, while the
            // saved configuration reads 5.
            Assert.Equal("0", ChangeManagement.ConfigurationDefault.GetSubsection("RequestForChangeMonitor").GetAttributeValue("monitoringCycle", "thresholdHours"));

            ChangeManagementConfigurationManager manager = ChangeManagement.ConfigurationManager;
            // Reuses the section read earlier, which still carries the thresholdHours change. The
            // manager's DeploymentSpec shows the new observer as soon as the manager saves, and
            // ImplementationClass keeps its default.
            configuration.SetParameterAttributeValue("deployment", "observerClass", "Some.Observer, Some");
            manager.SaveConfiguration(configuration);
            Assert.Equal("Some.Observer, Some", manager.DeploymentSpec.ObserverClass);
            Assert.Equal("TrackIt.Business.ChangeManagement.ChangeManagementService, TrackIt.Business.ChangeManagement", manager.DeploymentSpec.ImplementationClass);
        }

        /// <summary>
        /// Packs the three settings into a tuple so that one Assert.Equal compares them all.
        /// </summary>
        private static (TimeSpan, bool, NotificationType) Read(RequestForChangeMonitorConfiguration monitor)
        {
            return (monitor.MonitoringThreshold, monitor.EnableNotifications, monitor.MessageNotificationType);
        }

        [Fact]
        public void RequestForChangeMonitorConfiguration_SavesItsChangesAndKeepsThemFromTheDefaults()
        {
            RequestForChangeMonitorConfiguration monitor = ChangeManagement.ConfigurationManager.RequestForChangeMonitorConfiguration;
            Assert.Equal((TimeSpan.FromDays(1), true, NotificationType.Immediate), Read(monitor));
            // This is 2 days, 3 hours, 4 minutes and 5 seconds. It reads back below as 2 days, 3
            // hours and 4 minutes, so saving drops the seconds.
            monitor.MonitoringThreshold = new TimeSpan(2, 3, 4, 5);
            monitor.EnableNotifications = false;
            monitor.MessageNotificationType = NotificationType.Queued;
            monitor.SaveChanges();

            RequestForChangeMonitorConfiguration saved = ChangeManagement.ConfigurationManager.RequestForChangeMonitorConfiguration;
            Assert.Equal((new TimeSpan(2, 3, 4, 0), false, NotificationType.Queued), Read(saved));
            // GetDefaultValues gives the built-in values. Reading saved again right after shows
            // that getting the defaults left the saved object as it was.
            Assert.Equal((TimeSpan.FromDays(1), true, NotificationType.Immediate), Read((RequestForChangeMonitorConfiguration)saved.GetDefaultValues()));
            Assert.Equal((new TimeSpan(2, 3, 4, 0), false, NotificationType.Queued), Read(saved));
        }

        [Fact]
        public void RequestForChangeMonitorConfiguration_SavesOnlyWhatChangedAndReadsAnUnknownTypeAsUnknown()
        {
            RequestForChangeMonitorConfiguration monitor = ChangeManagement.ConfigurationManager.RequestForChangeMonitorConfiguration;
            ConfigurationSection configuration = ChangeManagement.Configuration;
            configuration.GetSubsection("RequestForChangeMonitor").SetParameterAttributeValue("notifications", "type", "Weekly");
            ChangeManagement.SaveConfiguration(configuration);
            // The monitor object was read before "Weekly" was written. Saving only the threshold
            // shows that SaveChanges writes changed values alone, since otherwise its Immediate
            // would have overwritten Weekly. The unrecognized type then reads as Unknown.
            monitor.MonitoringThreshold = TimeSpan.FromHours(6);
            monitor.SaveChanges();

            Assert.Equal((TimeSpan.FromHours(6), true, NotificationType.Unknown), Read(ChangeManagement.ConfigurationManager.RequestForChangeMonitorConfiguration));
        }

        [Fact]
        public void SecurableOperations_HoldsTheTwoLocalizedChangeManagementOperations()
        {
            // Exactly two operations, in this order. The view operation's internal name is
            // "Access", and both need only Read permission.
            Assert.Collection(ChangeManagementSecurableOperations.Instance.Operations,
                operation => Assert.Equal(("Change Management", "Access", "View Request for Change", SecurableOperationPermission.Read),
                                          (operation.Domain, operation.Name, operation.DisplayName, operation.Permission)),
                operation => Assert.Equal(("Change Management", "ReassignDecisionReviewer", "Reassign Reviewer", SecurableOperationPermission.Read),
                                          (operation.Domain, operation.Name, operation.DisplayName, operation.Permission)));
        }
    }
}
