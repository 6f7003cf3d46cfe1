/*
 * Defines the abstract ChangeManagement component contract, a factory that builds concrete
 * instances from deployment configuration, plus the component's constants, error codes and
 * exception type. The abstract class offers static, lazily created logging and configuration
 * helpers keyed by the "TrackIt.Business.ChangeManagement" section name, and declares the
 * operations on requests for change, decisions, policies, search and notification previews.
 * ChangeManagementFactory reads the implementation and observer class names once under a lock,
 * resolves them to types, then for every call creates a new instance, applies host and port, calls
 * OnInit with the credentials and attaches one observer shared by all instances. Failures that are
 * not already BaseException are logged and rethrown as ChangeManagementException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using TrackIt.Core.BOM;
using TrackIt.Core.Configuration;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Security;
using TrackIt.Core.Search;
using TrackIt.Core.SystemNotification;

using TrackIt.Framework.Component;
using TrackIt.Framework.ErrorHandling;

using TrackIt.Utility.CodeGeneration;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;

using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.BOM.HelpDesk;


namespace TrackIt.Business.ChangeManagement
{
    /// <summary>
    /// Summary description for ChangeManagement Component.
    /// </summary>
    [ComponentName("ChangeManagement")]
    [ComponentType("Component")]
    [DAOMethod("ChangeManagement","ChangeManagementPolicyDAO.FindAllEnabledChangeManagementPolicies" ,"GetAllChangeManagementPolicies")]
    [DAOMethod("ChangeManagement","ApprovalWorkflowDAO.GetAllInfos","GetAllApprovalWorkflowInfos")]
    [DAOMethod("ChangeManagement","ChangeManagementPolicyDAO.Retrieve(DBSession,Object)","GetChangeManagementPolicy")]
    [DAOMethod("ChangeManagement","RequestForChangeDAO.FindRequestForChangesByWorkOrderIdList","FindRequestForChangesByWorkOrderIdList")]
    [DAOMethod("ChangeManagement","DecisionDAO.GetViewableDecisionCountForReviewer", "GetViewableDecisionCountForReviewer")]
    public abstract class ChangeManagement : IComponent, IFrameworkComponent, IDisposable
    {
        #region Private Properties
        /// <summary>
        /// Created on the first read of ServiceLoggingCategory and reused afterwards; the factory
        /// logs its tracing and errors under this category.
        /// </summary>
        private static LoggingCategory _serviceLoggingCategory;                
        /// <summary>
        /// Backs ConfigurationManager; the factory reads the implementation and observer class
        /// names from its DeploymentSpec.
        /// </summary>
        private static ChangeManagementConfigurationManager _configurationManager;
        /// <summary>
        /// Caches the default configuration section after the first read of ConfigurationDefault,
        /// unlike Configuration and RemoteConfiguration which are fetched on every get.
        /// </summary>
        private static ConfigurationSection _componentConfigurationDefault;
        #endregion Private Properties

        #region Constructors
        /// <summary>
        /// Protected, so only subclasses construct it; the factory creates the concrete subclass
        /// through Activator.CreateInstance, which needs that subclass to expose a public
        /// parameterless constructor.
        /// </summary>
        protected ChangeManagement()
        {
        }
        #endregion Constructors

        #region Public Properties
        public static LoggingCategory ServiceLoggingCategory
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get 
            {
                // Lazy creation: the first caller builds the category and every later caller gets
                // the same object.
                if (_serviceLoggingCategory == null)
                {
                    _serviceLoggingCategory = new LoggingCategory("ChangeManagement");
                }
                return _serviceLoggingCategory;
            }
        }        
        public static ChangeManagementConfigurationManager ConfigurationManager
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                if (_configurationManager == null)
                {
                    // Built once on first access and shared by the whole component, including the
                    // factory's one-time initialization.
                    _configurationManager = new ChangeManagementConfigurationManager();
                }
                return _configurationManager;
            }
        }
        /// <summary>
        /// Assigned by the factory after OnInit whenever an observer class is configured; every
        /// instance from the factory then holds the same observer object.
        /// </summary>
        public abstract AbstractChangeManagementObserver Observer { get; set; }
        /// <summary>
        /// The factory sets Host only when it was given a non-empty host, and Port only when the
        /// port is greater than zero, so GetInstance(credentials), which passes null and 0, leaves
        /// both at whatever the implementation sets.
        /// </summary>
        public abstract string Host { get; set; }
        public abstract int Port { get; set; }
        #endregion Public Properties

        #region Public methods
        /// <summary>
        /// Not cached: each read goes back to RampComponentConfiguration for the current section
        /// under the component's key.
        /// </summary>
        public static ConfigurationSection Configuration
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get { return RampComponentConfiguration.GetComponentConfiguration("TrackIt.Business.ChangeManagement"); }
        }
        public static ConfigurationSection RemoteConfiguration
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get { return RampComponentConfiguration.GetComponentRemoteConfiguration("TrackIt.Business.ChangeManagement"); }
        }
        public static ConfigurationSection ConfigurationDefault
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                if (_componentConfigurationDefault == null)
                {
                    // Fetched once and then held for the process lifetime, so later changes to the
                    // default section are not seen by this property.
                    _componentConfigurationDefault = RampComponentConfiguration.GetComponentConfigurationDefault("TrackIt.Business.ChangeManagement");
                }
                return _componentConfigurationDefault;
            }
        }
        /// <summary>
        /// Writes under the same key that Configuration reads, so a save followed by a read of
        /// Configuration goes to the same section.
        /// </summary>
        public static void SaveConfiguration(ConfigurationSection componentConfiguration)
        {
            RampComponentConfiguration.SaveComponentConfiguration("TrackIt.Business.ChangeManagement", componentConfiguration);
        }
        public static void SaveRemoteConfiguration(ConfigurationSection componentConfiguration)
        {
            RampComponentConfiguration.SaveComponentRemoteConfiguration("TrackIt.Business.ChangeManagement", componentConfiguration);
        }
        /// <summary>
        /// The public operations carry the "visible" ComponentMethodType attribute; the DAO and
        /// lifecycle members further down do not.
        /// </summary>
        [ComponentMethodType("visible")]
        public abstract bool HasPendingRequestForChange(DBSession dbSession, int workOrderId);       
        [ComponentMethodType("visible")]
        public abstract bool IsChangeControlled(DBSession dbSession, int workOrderId);        
        [ComponentMethodType("visible")]
        public abstract bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder);
        /// <summary>
        /// The out overloads hand back the request for change along with the yes-or-no answer.
        /// </summary>
        [ComponentMethodType("visible")]
        public abstract bool IsChangeControlled(DBSession dbSession, int workOrderId, out RequestForChange requestForChange);
        [ComponentMethodType("visible")]
        public abstract bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange);        
        /// <summary>
        /// Try pattern: the bool reports whether a policy matched and the out parameter carries
        /// that policy.
        /// </summary>
        [ComponentMethodType("visible")]
        public abstract bool TryGetPolicy(DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy);  
        [ComponentMethodType("visible")]
        public abstract bool TryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy);
                        
        [ComponentMethodType("visible")]
        public abstract void ApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy);
        [ComponentMethodType("visible")]
        public abstract void ApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText);
        [ComponentMethodType("visible")]
        public abstract void ApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy);

        [ComponentMethodType("visible")]
        public abstract RequestForChange GetRequestForChange(DBSession dbSession, WorkOrder workOrder);
        [ComponentMethodType("visible")]
        public abstract RequestForChange GetRequestForChange(DBSession dbSession, int requestForChangeId);
        
        [ComponentMethodType("visible")]
        public abstract void RejectRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText);

        [ComponentMethodType("visible")]
        public abstract void RespondToInformationRequest(DBSession dbSession, int decisionId, string noteCreatedBy, string noteText);

        [ComponentMethodType("visible")]
        public abstract void RequestInformation(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText);
        [ComponentMethodType("visible")]
        public abstract void SendReviewersManualEmail(DBSession dbSession, int requestForChangeId);

        [ComponentMethodType("visible")]
        public abstract void SendReviewerManualEmail(DBSession dbSession, int decisionId);

        [ComponentMethodType("visible")]
        public abstract void ReassignDecisionReviewer(DBSession dbSession, int decisionId, User user);

        [ComponentMethodType("visible")]
        public abstract void CancelRequestForChange(DBSession dbSession, RequestForChange requestForChange);

        [ComponentMethodType("visible")]
        public abstract bool IsChangeReviewerOnPolicy(DBSession dbSession, User user);
        /// <summary>
        /// Reports through the out parameter which policies match the template's assignments;
        /// HasMatchingPolicies below can include assignments on demand through checkAssignments.
        /// </summary>
        [ComponentMethodType("visible")]
        public abstract bool HasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate);

        [ComponentMethodType("visible")]
        public abstract bool HasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, bool checkAssignments, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder);

        [ComponentMethodType("visible")]
        public abstract ChangeManagementPolicy BuildChangeManagementPolicy();
        
        [ComponentMethodType("visible")]
        public abstract void PersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy);
       
        [ComponentMethodType("visible")]
        public abstract void DeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy);
        
        [ComponentMethodType("visible")]
        public abstract Decision GetDecision(DBSession dbSession, int decisionId);

        [ComponentMethodType("visible")]
        public abstract SearchHandler SearchChangeManagement(DBSession session, string searchTerms);

        [ComponentMethodType("visible")]
        public abstract DataSet GetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler);

        [ComponentMethodType("visible")]
        public abstract Message BuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, Decision decision);

        [ComponentMethodType( "visible" )]
        public abstract string GetRequestForChangePreview( DBSession dbSession, int id);

        [ComponentMethodType( "visible" )]
        public abstract string GetChangeManagementPolicyPreview( ChangeManagementPolicy policy);

        #endregion Public methods

        #region DAO Methods
        /// <summary>
        /// Each of these five members matches by name the third argument of a DAOMethod attribute
        /// on this class, which pairs it with the DAO method named in the second argument, for
        /// example GetAllChangeManagementPolicies with
        /// ChangeManagementPolicyDAO.FindAllEnabledChangeManagementPolicies.
        /// </summary>
        public abstract ChangeManagementPolicyCollection GetAllChangeManagementPolicies(DBSession session);
        public abstract ApprovalWorkflowInfoCollection GetAllApprovalWorkflowInfos(DBSession session);
        public abstract ChangeManagementPolicy GetChangeManagementPolicy(DBSession session, object id);
        public abstract IList FindRequestForChangesByWorkOrderIdList(DBSession session, IList ids);
        public abstract int GetViewableDecisionCountForReviewer(DBSession session, int userId);
        #endregion DAO Methods

        #region IComponent Members        
        public abstract void OnDispose();
        /// <summary>
        /// The factory calls OnInit right after construction and after host and port are applied,
        /// passing the caller's SecurityCredentials, possibly null, as initData.
        /// </summary>
        public abstract void OnInit(object initData);
        public abstract void OnReinit(object initData);
        public abstract void OnRegister();
        public abstract void OnRelease();
        #endregion IComponent Members
        #region IFrameworkComponent Members
        public abstract InstanceInformation GetInstanceInformation();
        #endregion IFrameworkComponent Members
        #region IDisposable Members
        public abstract void Dispose();
        #endregion IDisposable Members

    }
    /// <summary>
    /// Shared string and integer constants for the component; the names ending in TemplateName are
    /// notification template names.
    /// </summary>
    public class ChangeManagementConstants
    {
        public const string FinalDecisionTemplateName = "FinalDecision";
        public const string CancelledRequestForChangeTemplateName = "CancelledRequestForChange";
        public const string OverdueRequestForChangeTemplateName = "OverdueRequestForChange";
        public const string ActiveDecisionTemplateName = "ActiveDecision";
        public const string InformationRequestTemplateName = "InformationRequest";
        public const string InformationResponseTemplateName = "InformationResponse";
        public const string ManualRequestForChangeTemplateName = "ManualRequestForChange";
        /// <summary>
        /// Key string under which this module's license item is identified.
        /// </summary>
        public const string ChangeManagementModuleLicenseItem = "CHANGEMANAGEMENT";
        public const int MinimumMonitorCycleSleepMinutesValue = 1; 
        public const int ConfigurationLoadFailedMetadataId = 6255;
        public const int RequestForChangeMonitoringProblemMetadataId = 6252;
        public const int UnexpectedProblemMetadataId = 6251;
        public const int NoChangeManagementPoliciesHaveBeenCreatedMetadataId = 6833;      
        public const int BadFromAddressMetadataId = 6243;
        
    }

    #region Component Instantiating

    [System.Diagnostics.DebuggerNonUserCode]
    public static class ChangeManagementFactory
    {
        #region Private Properties
        /// <summary>
        /// Set to true only after the implementation type and, if configured, the observer type
        /// have both been resolved; any throw during setup leaves it false so the next GetInstance
        /// call repeats the setup.
        /// </summary>
        private static bool _isInitialized = false;
        private static string _wrapperImplementationClass = null;
        /// <summary>
        /// Resolved once during initialization and then used to create a new implementation object
        /// on every GetInstance call.
        /// </summary>
        private static Type _wrapperImplementationClassType = null;
        /// <summary>
        /// Created once by the first GetInstance that finds an observer class configured, then
        /// shared by every instance the factory hands out.
        /// </summary>
        private static AbstractChangeManagementObserver _observer = null;
        private static string _observerClass = null;
        /// <summary>
        /// Stays null when no observer class is configured, which makes GetInstance skip observer
        /// creation and assignment.
        /// </summary>
        private static Type _observerClassType = null;
        #endregion Private Properties

        #region Public Properties
        /// <summary>
        /// Private wrapper over _observer, used only inside the factory's locked creation step and
        /// when attaching the observer to a new instance.
        /// </summary>
        private static AbstractChangeManagementObserver Observer
        {
            get
            {
                return _observer;
            }
            set
            {
                _observer = value;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Guards both the one-time deployment setup and the lazy observer creation, so concurrent
        /// first callers run each only once.
        /// </summary>
        private static object FactoryInitializationLock = new object();

        /// <summary>
        /// Called only inside the lock while _isInitialized is still false, so both class names are
        /// read together before any type is resolved.
        /// </summary>
        private static void InitializeDeploymentInformation()
        {
            _wrapperImplementationClass = ChangeManagement.ConfigurationManager.DeploymentSpec.ImplementationClass;
            _observerClass = ChangeManagement.ConfigurationManager.DeploymentSpec.ObserverClass;

        }
        #endregion Private Methods

        #region Public Methods
        public static InstanceInformation GetInstanceInformation()
        {
            // Builds a fresh instance with null credentials, so OnInit also runs with null, and
            // returns that instance's information.
            return GetInstance(null).GetInstanceInformation();
        }
        public static ChangeManagement GetInstance(SecurityCredentials credentials)
        {
            // Passes no host and port 0, so neither Host nor Port is assigned on the new instance.
            return GetInstance(ComponentInstanceType.Dynamic, credentials, null, 0);
        }
        public static ChangeManagement GetInstance(SecurityCredentials credentials, string host, int port)
        {
            return GetInstance(ComponentInstanceType.Dynamic, credentials, host, port);
        }
        #endregion Public Methods
        #region Private Methods
        private static ChangeManagement GetInstance(ComponentInstanceType requestedInstanceType, SecurityCredentials credentials, string host, int port)
        {
            try
            {
                // Double-checked initialization: the unlocked test skips the lock once setup has
                // succeeded, and the second test inside the lock keeps threads that waited on the
                // lock from repeating the setup.
                if (!_isInitialized)
                {
                    lock (FactoryInitializationLock)
                    {
                        if (!_isInitialized)
                        {
                            InitializeDeploymentInformation();
                            // A missing implementation class name stops setup before any type
                            // loading, and initialization stays pending.
                            if (ValueUtility.IsEmptyOrNullString(_wrapperImplementationClass))
                            {
                                throw new ConfigurationException(ConfigurationErrorCode.ConfigurationBoostrapError, "Implementation class not specified in configuration.");
                            }
                            else
                            {
                                string serviceType = ComponentInstanceType.Service.ToString();
                                Stopwatch loggingMethodHandle = Log.TraceIn(ChangeManagement.ServiceLoggingCategory);
                                // Only the namespace and the assembly part of the configured name
                                // are used; the class name part is replaced. For
                                // "A.B.ChangeManagementImpl, A.B" the split gives
                                // "A.B.ChangeManagementImpl" and " A.B", the text before the last
                                // dot is "A.B", and the result is "A.B.ChangeManagementService,
                                // A.B", since the enum value's ToString yields "Service".
                                string[] substring = _wrapperImplementationClass.Split(new char[] { ',' });
                                // Needs a dot in the first part and a comma in the configured
                                // name; otherwise Substring or the index into the array throws,
                                // and that exception is logged and wrapped by the general catch
                                // below.
                                string typename = substring[0].Substring(0, substring[0].LastIndexOf(".")) + ".ChangeManagement" + serviceType + "," + substring[1];

                                // Type.GetType returns null rather than throwing when the type
                                // cannot be found, hence the explicit check that follows.
                                _wrapperImplementationClassType = Type.GetType(typename);
                                if (_wrapperImplementationClassType == null)
                                {
                                    throw new ConfigurationException(ConfigurationErrorCode.ConfigurationBoostrapError, "Cannot load type: " + typename);
                                }
                                // The observer is optional; only a non-empty class name is
                                // resolved, and an unresolvable one fails setup the same way as
                                // the implementation type.
                                if (ValueUtility.IsNotEmptyOrNullString(_observerClass))
                                {
                                    _observerClassType = Type.GetType(_observerClass);
                                    if (_observerClassType == null)
                                    {
                                        throw new ConfigurationException(ConfigurationErrorCode.ConfigurationBoostrapError, "Cannot load type: " + _observerClass);
                                    }
                                }
                                // Tracing is closed only on the success path; it happens before
                                // the flag is set, so a later call never sees initialization as
                                // done before tracing ends.
                                Log.TraceOut(ChangeManagement.ServiceLoggingCategory, loggingMethodHandle);
                                _isInitialized = true;
                            }
                        }
                    }
                }
                
                ChangeManagement wrapperImplementation = null;
                if (_wrapperImplementationClassType != null)
                {
                    // A new object on every call: instances are not cached or shared, only their
                    // type and the observer are.
                    wrapperImplementation = (ChangeManagement)Activator.CreateInstance(_wrapperImplementationClassType);
                    if (ValueUtility.IsNotEmptyOrNullString(host))
                    {
                        wrapperImplementation.Host = host;
                    }
                    // Zero and negative ports count as not supplied.
                    if (port > 0)
                    {
                        wrapperImplementation.Port = port;
                    }
                    // Runs after Host and Port are set, so initialization can use them, and before
                    // the observer is attached.
                    wrapperImplementation.OnInit(credentials);
                    if (_observerClassType != null)
                    {
                        // One observer object is created lazily and then shared by every instance
                        // this factory creates; the lock keeps concurrent first calls to one.
                        lock (FactoryInitializationLock)
                        {
                            if (Observer == null)
                            {
                                Observer = (AbstractChangeManagementObserver)Activator.CreateInstance(_observerClassType);
                            }
                        }
                        // Every instance receives the same observer reference, so state held by
                        // the observer is shared across instances.
                        wrapperImplementation.Observer = Observer;
                    }
                }
                return wrapperImplementation;
            }
            catch (BaseException)
            {
                // Exceptions that already derive from BaseException pass through unchanged, with
                // no extra logging or wrapping.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as one raised while resolving types, building the
                // instance or calling OnInit, is logged under the component's category and then
                // wrapped with ComponentInitializationError.
                Log.Error(ChangeManagement.ServiceLoggingCategory, ex);
                throw new ChangeManagementException(ex, ErrorCode.ComponentInitializationError);

            }
        }
        #endregion Private Methods
    }
    #endregion Component Instantiating


        /// <summary>
        /// Set the ErrorCode values corresponding to this component
        /// </summary>
    [Serializable()]
    public sealed class ChangeManagementErrorCode : ErrorCode
    {

        //Validation		
        [DefaultErrorMessage("The Decision could not be found.")]
        public static readonly ChangeManagementErrorCode DecisionNotFound = new ChangeManagementErrorCode("Business.ChangeManagement.001");

        /// <summary>
        /// The code strings follow the pattern "Business.ChangeManagement." plus a three-digit
        /// number, and each attribute gives the default message for its code.
        /// </summary>
        [DefaultErrorMessage("A Change Management Policy must have at least one reviewer.")]
        public static readonly ChangeManagementErrorCode PolicyReviewersCountError = new ChangeManagementErrorCode("Business.ChangeManagement.002");

        [DefaultErrorMessage("Change Management does not allow a Global Policy.  At least one matching criteria must be selected.")]
        public static readonly ChangeManagementErrorCode GlobalPolicyNotAllowedError = new ChangeManagementErrorCode("Business.ChangeManagement.003");

        [DefaultErrorMessage("The Request for Change could not be found.")]
        public static readonly ChangeManagementErrorCode RequestForChangeNotFound = new ChangeManagementErrorCode("Business.ChangeManagement.004");

        /// <summary>
        /// Private, so the only codes of this type are the static fields declared here; each passes
        /// its code string to the ErrorCode base.
        /// </summary>
        private ChangeManagementErrorCode(string code) : base(code) { }
    }

    /// <summary>
    /// Exception to be thrown by methods of the Business Layer in this component use for Error Handling 
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    [Serializable()]
    public class ChangeManagementException : BaseException
    {
        #region Constructors
        public ChangeManagementException()
            : base()
        {
        }
        /// <summary>
        /// The error code and any parameters go unchanged to BaseException.
        /// </summary>
        public ChangeManagementException(ErrorCode code, params object[] parameters) : base(code, parameters) { }

        /// <summary>
        /// Keeps the original exception as the inner cause; the factory uses this form with
        /// ComponentInitializationError.
        /// </summary>
        public ChangeManagementException(Exception wrappedException, ErrorCode code, params object[] parameters) : base(wrappedException, code, parameters) { }

        public ChangeManagementException(Exception wrappedException) : base(wrappedException) { }

        /// <summary>
        /// Deserialization constructor, needed for the Serializable exception to be rebuilt when it
        /// crosses a serialization boundary.
        /// </summary>
        protected ChangeManagementException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        #endregion Constructors
    }
}
