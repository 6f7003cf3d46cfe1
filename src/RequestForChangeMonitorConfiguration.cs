/*
 * Reads and writes the RequestForChangeMonitor configuration subsection: the overdue threshold,
 * plus the notification enable flag and type. Each setter writes into this instance's own section
 * and sets an entry in ConfigurationUpdateFlags. SaveChangesCore then copies only the flagged
 * values into the latest merged root section. Settings that were not flagged keep whatever that
 * merged section already holds.
 */
using System;
using TrackIt.Core.Configuration;

namespace TrackIt.Business.ChangeManagement
{
    public class RequestForChangeMonitorConfiguration : ConfigurationDataHandler
    {
        #region Configuration Manager

        private const string RequestForChangeMonitorSectionName = "RequestForChangeMonitor";
        private const string MonitoringCycleParameterName = "monitoringCycle";
        private const string MonitoringThreadThresholdDaysAttributeName = "thresholdDays";
        private const string MonitoringThreadThresholdHoursAttributeName = "thresholdHours";
        private const string MonitoringThreadThresholdMinutesAttributeName = "thresholdMinutes";
        private const string MonitoringThreadThresholdPropertyName = "MonitoringThreshold";
        private const string NotificationsParameterName = "notifications";
        private const string NotificationsTypeAttributeName = "type";

        /// <summary>
        /// Set once by the constructor; every getter and setter works on this section, not on the
        /// one passed to SaveChangesCore.
        /// </summary>
        private ConfigurationSection _requestForChangeConfig = null;

        #endregion Configuration Manager

        #region properties

        /// <summary>
        /// Time before the request for changes are considered overdue.
        /// </summary>
        public TimeSpan MonitoringThreshold
        {
            get
            {
                // Each read parses all three attributes again, and int.Parse throws if a value is
                // not an integer; for example, thresholdDays 1, thresholdHours 2 and
                // thresholdMinutes 30 give 1.02:30:00.
                int thresholdDays = int.Parse(_requestForChangeConfig.GetAttributeValue(MonitoringCycleParameterName, MonitoringThreadThresholdDaysAttributeName));
                int thresholdHours = int.Parse(_requestForChangeConfig.GetAttributeValue(MonitoringCycleParameterName, MonitoringThreadThresholdHoursAttributeName));
                int thresholdMinutes = int.Parse(_requestForChangeConfig.GetAttributeValue(MonitoringCycleParameterName, MonitoringThreadThresholdMinutesAttributeName));

                return new TimeSpan(thresholdDays, thresholdHours, thresholdMinutes, 0);
            }
            set
            {
                // Only the Days, Hours and Minutes components are stored, so seconds are dropped:
                // 1.02:30:45 is saved as 1, 2 and 30 and reads back as 1.02:30:00. A 26-hour span
                // is stored as Days 1 and Hours 2, so it still round-trips.
                _requestForChangeConfig.SetParameterAttributeValue(MonitoringCycleParameterName, MonitoringThreadThresholdDaysAttributeName, value.Days.ToString());
                _requestForChangeConfig.SetParameterAttributeValue(MonitoringCycleParameterName, MonitoringThreadThresholdHoursAttributeName, value.Hours.ToString());
                _requestForChangeConfig.SetParameterAttributeValue(MonitoringCycleParameterName, MonitoringThreadThresholdMinutesAttributeName, value.Minutes.ToString());
                // The flag key is the property name, which SaveChangesCore checks before copying
                // the threshold.
                ConfigurationUpdateFlags[MonitoringThreadThresholdPropertyName] = true;
            }
        }

        /// <summary>
        /// Enable notifications
        /// </summary>
        public bool EnableNotifications
        {
            get
            {
                return this.IsEnabled(_requestForChangeConfig, NotificationsParameterName);
            }
            set
            {
                _requestForChangeConfig.SetParameterAttributeValue(NotificationsParameterName, "enable", value.ToString());
                // The flag key here is the parameter name "notifications", which SaveChangesCore
                // checks to merge an enable change on save.
                ConfigurationUpdateFlags[NotificationsParameterName] = true;
            }
        }

        /// <summary>
        /// Notification msg type
        /// </summary>
        public NotificationType MessageNotificationType
        {
            get
            {
                string messageNotificationTypeString = _requestForChangeConfig.GetAttributeValue(NotificationsParameterName, NotificationsTypeAttributeName);
                try
                {
                    // Enum.Parse throws for a null, unknown or wrongly cased name, and any such
                    // failure falls through to Unknown instead of propagating.
                    return (NotificationType)Enum.Parse(typeof(NotificationType), messageNotificationTypeString);
                }
                catch (Exception)
                {
                }

                return NotificationType.Unknown;
            }
            set
            {
                _requestForChangeConfig.SetParameterAttributeValue(NotificationsParameterName, NotificationsTypeAttributeName, value.ToString());
                // The attribute name "type" is used as the flag key, matching the last check in
                // SaveChangesCore.
                ConfigurationUpdateFlags[NotificationsTypeAttributeName] = true;
            }
        }

        #endregion properties

        #region Constructors

        internal RequestForChangeMonitorConfiguration()
            : base(typeof(RequestForChangeMonitorConfiguration).Namespace)
        {
            // The base is keyed by this class's namespace, and the subsection is looked up once
            // from the component root section it provides.
            _requestForChangeConfig = ComponentRootSection.GetSubsection(RequestForChangeMonitorSectionName);
        }

        #endregion Constructors

        #region Overloads
        public override ConfigurationDataHandler GetDefaultValues()
        {
            // Returns a fresh instance with defaults restored, so this instance and its pending
            // update flags are left untouched.
            RequestForChangeMonitorConfiguration returnValue = new RequestForChangeMonitorConfiguration();
            returnValue.RestoreDefaultValues();
            return returnValue;
        }

        /// <summary>
        /// Saves the component section with latest uptodate component section.
        /// </summary>
        /// <param name="latestComponentRootSection">Latest uptodate component root section merged from all the config files.</param>
        protected override void SaveChangesCore(ConfigurationSection latestComponentRootSection)
        {
            // Values are read back through this instance's getters before being written, so the
            // threshold, for example, is re-parsed from the local section and then copied into the
            // latest one.
            ConfigurationSection requestForChangeConfig = latestComponentRootSection.GetSubsection(RequestForChangeMonitorSectionName);
            if (ConfigurationUpdateFlags[MonitoringThreadThresholdPropertyName])
            {
                requestForChangeConfig.SetParameterAttributeValue(MonitoringCycleParameterName, MonitoringThreadThresholdDaysAttributeName, MonitoringThreshold.Days.ToString());
                requestForChangeConfig.SetParameterAttributeValue(MonitoringCycleParameterName, MonitoringThreadThresholdHoursAttributeName, MonitoringThreshold.Hours.ToString());
                requestForChangeConfig.SetParameterAttributeValue(MonitoringCycleParameterName, MonitoringThreadThresholdMinutesAttributeName, MonitoringThreshold.Minutes.ToString());
            }

            if (ConfigurationUpdateFlags[NotificationsParameterName])
            {
                requestForChangeConfig.SetParameterAttributeValue(NotificationsParameterName, "enable", EnableNotifications.ToString());
            }

            if (ConfigurationUpdateFlags[NotificationsTypeAttributeName])
            {
                requestForChangeConfig.SetParameterAttributeValue(NotificationsParameterName, NotificationsTypeAttributeName, MessageNotificationType.ToString());
            }
        }
        #endregion Overloads
    }
}
