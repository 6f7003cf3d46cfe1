/*
 * Exposes technician lookup by name and the web self-service settings to other components.
 * Instances come from the factory, while one static configuration manager is shared by all of
 * them. Each read of SelfServiceConfiguration builds a new object that loads the component's saved
 * configuration, or its default file when none is saved, and keeps its SelfService subsection.
 * Each property then reads an attribute of that subsection's "web" parameter.
 */
using System;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.Configuration;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;

namespace TrackIt.Business.Administration
{
    /// <summary>
    /// The administration component, as far as other components look up technicians and the
    /// self-service settings.
    /// </summary>
    public class Administration : IDisposable
    {
        private static readonly AdministrationConfigurationManager _configurationManager = new AdministrationConfigurationManager();

        internal Administration()
        {
        }

        public static AdministrationConfigurationManager ConfigurationManager
        {
            get { return _configurationManager; }
        }

        /// <summary>
        /// Null when no technician has that name.
        /// </summary>
        public Technician GetTechnicianByName(DBSession dbSession, string name)
        {
            return UserDAO.RetrieveTechnicianByName(dbSession, name);
        }

        public void Dispose()
        {
        }
    }

    public static class AdministrationFactory
    {
        public static Administration GetInstance(SecurityCredentials credentials)
        {
            return new Administration();
        }
    }

    public class AdministrationConfigurationManager
    {
        internal AdministrationConfigurationManager()
        {
        }

        public SelfServiceConfiguration SelfServiceConfiguration
        {
            // A new object per read, so a configuration saved since the last read is picked up; an
            // object kept by a caller stays on the copy it loaded.
            get { return new SelfServiceConfiguration(); }
        }
    }

    /// <summary>
    /// The web self service settings of TrackIt.Business.Administration's configuration.
    /// </summary>
    public class SelfServiceConfiguration
    {
        private readonly ConfigurationSection _selfServiceConfig;

        internal SelfServiceConfiguration()
        {
            _selfServiceConfig = RampComponentConfiguration.GetComponentConfiguration("TrackIt.Business.Administration").GetSubsection("SelfService");
        }

        public bool IsWebInstalled
        {
            // bool.Parse accepts only true or false, ignoring case and surrounding spaces; a
            // missing attribute gives null and makes it throw ArgumentNullException, and other
            // text throws FormatException.
            get { return bool.Parse(_selfServiceConfig.GetAttributeValue("web", "installed")); }
        }

        public string WebServerURL
        {
            get { return _selfServiceConfig.GetAttributeValue("web", "serverURL"); }
        }

        public bool isUsingLegacyWebServerURL
        {
            get { return bool.Parse(_selfServiceConfig.GetAttributeValue("web", "legacyServerURL")); }
        }
    }
}
