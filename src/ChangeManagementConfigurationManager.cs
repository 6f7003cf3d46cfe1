/*
 * Hands out the change management component's deployment spec and other configuration, building
 * each on first read and reusing it afterward. It also saves a root configuration section under
 * the component name.
 */
using System.Diagnostics;
using TrackIt.Core.Configuration;

namespace TrackIt.Business.ChangeManagement {
    [DebuggerNonUserCode]
    public class ChangeManagementConfigurationManager {
        private ComponentDeploymentSpec _componentDeploymentSpec = null;
        private OtherChangeManagementConfiguration _otherChangeManagementConfiguration = null;

        /// <summary>
        /// The constructor is internal, so only code in this assembly can create the manager.
        /// </summary>
        internal ChangeManagementConfigurationManager() { }

        public virtual ComponentDeploymentSpec DeploymentSpec {
            get {
                if (_componentDeploymentSpec == null){
                    _componentDeploymentSpec = new ComponentDeploymentSpec("TrackIt.Business.ChangeManagement");
                }
                return _componentDeploymentSpec;
            }
        }

        public virtual OtherChangeManagementConfiguration OtherConfiguration {
            get {
                if (_otherChangeManagementConfiguration == null){
                    _otherChangeManagementConfiguration = new OtherChangeManagementConfiguration();
                }
                return _otherChangeManagementConfiguration;
            }
        }

        public void SaveConfiguration(ConfigurationSection componentRootSection) {
            RampComponentConfiguration.SaveComponentConfiguration("TrackIt.Business.ChangeManagement", componentRootSection);
        }

        #region Component configurations

        /// <summary>
        /// Unlike the two cached properties above, this builds a new
        /// RequestForChangeMonitorConfiguration on every read, so two reads return different
        /// objects.
        /// </summary>
        public RequestForChangeMonitorConfiguration RequestForChangeMonitorConfiguration
        {
            get { return new RequestForChangeMonitorConfiguration(); }
        }

        #endregion
    }
}
