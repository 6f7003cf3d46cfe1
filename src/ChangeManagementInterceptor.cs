using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Search;
using TrackIt.Framework.Component;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Business.ChangeManagement 
{
    /// <summary>
    /// Service implementation that forwards every call to SecureDelegator, adding the credentials
    /// captured in OnInit. The observer is stored and exposed but no hook is invoked from these
    /// methods.
    /// </summary>
    [DebuggerNonUserCode]
    public class ChangeManagementInterceptor : ChangeManagement 
    {
        #region Private members

        private SecurityCredentials _credentials;
        private IChangeManagementSecureDelegator _secureDelegator;
        private AbstractChangeManagementObserver _observer;

        #endregion

        #region Public properties

        /// <summary>
        /// Must be set before any service method is called; the forwarding methods dereference it
        /// without a null check.
        /// </summary>
        public IChangeManagementSecureDelegator SecureDelegator {
            get { return _secureDelegator; }
            set { _secureDelegator = value; }
        }

        /// <summary>
        /// Host and Port are fixed placeholders for this in-process component; setters ignore
        /// assigned values.
        /// </summary>
        public override string Host {
            get { return "N/A"; }
            set { }
        }

        public override Int32 Port {
            get { return -1; }
            set { }
        }

        #endregion

        #region Public methods

        public override bool HasPendingRequestForChange(DBSession dbSession, Int32 workOrderId) {
            // Every call passes _credentials, which is null until OnInit runs and again after
            // Dispose.
            Boolean result = SecureDelegator.HasPendingRequestForChange(_credentials, dbSession, workOrderId);
            return result;
        }

        public override bool IsChangeControlled(DBSession dbSession, Int32 workOrderId) {
            Boolean result = SecureDelegator.IsChangeControlled(_credentials, dbSession, workOrderId);
            return result;
        }

        public override bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder) {
            Boolean result = SecureDelegator.IsChangeControlled(_credentials, dbSession, workOrder);
            return result;
        }

        public override bool IsChangeControlled(DBSession dbSession, Int32 workOrderId, out RequestForChange requestForChange) {
            // out values come straight from the delegator, so their content on a false result is
            // whatever the delegator assigns.
            Boolean result = SecureDelegator.IsChangeControlled(_credentials, dbSession, workOrderId, out requestForChange);
            return result;
        }

        public override bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange) {
            Boolean result = SecureDelegator.IsChangeControlled(_credentials, dbSession, workOrder, out requestForChange);
            return result;
        }

        public override bool TryGetPolicy(DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy) {
            Boolean result = SecureDelegator.TryGetPolicy(_credentials, dbSession, workOrder, out matchingPolicy);
            return result;
        }

        public override bool TryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy) {
            Boolean result = SecureDelegator.TryGetPolicy(_credentials, dbSession, workOrderPolicyFields, out matchingChangeManagementPolicy);
            return result;
        }

        public override void ApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy) {
            SecureDelegator.ApplyPolicy(_credentials, dbSession, workOrder, changeManagementPolicy);
        }

        public override void ApproveRequestForChange(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy, String noteText) {
            SecureDelegator.ApproveRequestForChange(_credentials, dbSession, decisionId, userId, noteCreatedBy, noteText);
        }

        public override void ApproveRequestForChange(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy)
        {
            SecureDelegator.ApproveRequestForChange(_credentials, dbSession, decisionId, userId, noteCreatedBy);
        }

        public override RequestForChange GetRequestForChange(DBSession dbSession, WorkOrder workOrder) {
            RequestForChange requestForChange = SecureDelegator.GetRequestForChange(_credentials, dbSession, workOrder);
            return requestForChange;
        }

        public override RequestForChange GetRequestForChange(DBSession dbSession, Int32 requestForChangeId) {
            RequestForChange requestForChange = SecureDelegator.GetRequestForChange(_credentials, dbSession, requestForChangeId);
            return requestForChange;
        }

        public override void RejectRequestForChange(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy, String noteText) {
            SecureDelegator.RejectRequestForChange(_credentials, dbSession, decisionId, userId, noteCreatedBy, noteText);
        }

        public override void RespondToInformationRequest(DBSession dbSession, Int32 decisionId, String noteCreatedBy, String noteText) {
            SecureDelegator.RespondToInformationRequest(_credentials, dbSession, decisionId, noteCreatedBy, noteText);
        }

        public override void RequestInformation(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy, String noteText) {
            SecureDelegator.RequestInformation(_credentials, dbSession, decisionId, userId, noteCreatedBy, noteText);
        }

        public override void SendReviewersManualEmail(DBSession dbSession, Int32 requestForChangeId) {
            SecureDelegator.SendReviewersManualEmail(_credentials, dbSession, requestForChangeId);
        }

        public override void SendReviewerManualEmail(DBSession dbSession, Int32 decisionId) {
            SecureDelegator.SendReviewerManualEmail(_credentials, dbSession, decisionId);
        }

        public override void ReassignDecisionReviewer(DBSession dbSession, Int32 decisionId, User user)
        {
            SecureDelegator.ReassignDecisionReviewer(_credentials, dbSession, decisionId, user);
        }

        public override void CancelRequestForChange(DBSession dbSession, RequestForChange requestForChange)
        {
            SecureDelegator.CancelRequestForChange(_credentials, dbSession, requestForChange);
        }

        public override bool IsChangeReviewerOnPolicy(DBSession dbSession, User user)
        {
            Boolean result = SecureDelegator.IsChangeReviewerOnPolicy(_credentials, dbSession, user);
            return result;
        }

        public override bool HasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate,
            out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate) {
            Boolean result = SecureDelegator.HasAssignmentsMatchingPolicies(_credentials, dbSession, incidentTemplate, out changeManagementPoliciesByAssignmentTemplate);
            return result;
        }

        public override bool HasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, Boolean checkAssignments,
            out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder) {
            Boolean result = SecureDelegator.HasMatchingPolicies(_credentials, dbSession, workOrder, checkAssignments, out changeManagementPoliciesByWorkOrder);
            return result;
        }

        public override ChangeManagementPolicy BuildChangeManagementPolicy()
        {
            // Only call without a session; the delegator still receives the credentials.
            ChangeManagementPolicy result = SecureDelegator.BuildChangeManagementPolicy(_credentials);
            return result;
        }

        public override void PersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy) {
            SecureDelegator.PersistChangeManagementPolicy(_credentials, dbSession, changeManagementPolicy);
        }

        public override void DeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy workOrderLifecyclePolicy) {
            SecureDelegator.DeleteChangeManagementPolicy(_credentials, dbSession, workOrderLifecyclePolicy);
        }

        public override Decision GetDecision(DBSession dbSession, Int32 decisionId) {
            Decision decision = SecureDelegator.GetDecision(_credentials, dbSession, decisionId);
            return decision;
        }

        public override SearchHandler SearchChangeManagement(DBSession session, String searchTerms) {
            SearchHandler searchHandler = SecureDelegator.SearchChangeManagement(_credentials, session, searchTerms);
            return searchHandler;
        }

        public override DataSet GetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler) {
            DataSet searchResults = SecureDelegator.GetChangeManagementSearchResults(_credentials, session, searchHandler);
            return searchResults;
        }

        public override Message BuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, Decision decision) {
            Message message = SecureDelegator.BuildManualNotificationMessageFromTemplate(_credentials, session, rfc, decision);
            return message;
        }

        public override String GetRequestForChangePreview(DBSession dbSession, Int32 id) {
            String result = SecureDelegator.GetRequestForChangePreview(_credentials, dbSession, id);
            return result;
        }

        public override String GetChangeManagementPolicyPreview(ChangeManagementPolicy policy) {
            String result = SecureDelegator.GetChangeManagementPolicyPreview(_credentials, policy);
            return result;
        }

        public override ChangeManagementPolicyCollection GetAllChangeManagementPolicies(DBSession session) {
            ChangeManagementPolicyCollection result = SecureDelegator.GetAllChangeManagementPolicies(_credentials, session);
            return result;
        }

        public override ApprovalWorkflowInfoCollection GetAllApprovalWorkflowInfos(DBSession session)
        {
            ApprovalWorkflowInfoCollection result = SecureDelegator.GetAllApprovalWorkflowInfos(_credentials, session);
            return result;
        }

        public override ChangeManagementPolicy GetChangeManagementPolicy(DBSession session, object id) {
            ChangeManagementPolicy result = SecureDelegator.GetChangeManagementPolicy(_credentials, session, id);
            return result;
        }

        public override IList FindRequestForChangesByWorkOrderIdList(DBSession session, IList ids) {
            IList result = SecureDelegator.FindRequestForChangesByWorkOrderIdList(_credentials, session, ids);
            return result;
        }

        public override int GetViewableDecisionCountForReviewer(DBSession session, int userId)
        {
            int result = SecureDelegator.GetViewableDecisionCountForReviewer(_credentials, session, userId);
            return result;
        }

        #endregion

        #region Component lifecycle methods

        /// <summary>
        /// initData must be a SecurityCredentials instance; any other type throws
        /// InvalidCastException from the cast, and null leaves the credentials null.
        /// </summary>
        public override void OnInit(object initData) {
            _credentials = (SecurityCredentials)initData;
        }
	
        /// <summary>
        /// Reinit is passed through to the delegator only; the stored credentials are not replaced
        /// here.
        /// </summary>
        public override void OnReinit(object initData) {
            if (SecureDelegator != null) {
                SecureDelegator.OnReinit(initData);
            }
        }

        public override void OnDispose() {
            Dispose();
        }	

        public override void OnRegister() {
            if (SecureDelegator != null) {
                SecureDelegator.OnRegister();
            }
        }
	
        /// <summary>
        /// No null check here, so OnRelease after Dispose throws NullReferenceException, which is
        /// caught and logged like any other release failure.
        /// </summary>
        public override void OnRelease() {
            try {
                SecureDelegator.OnRelease();
                // A successful release re-arms logging so the next failure after a success is
                // reported again.
                _logOnReleaseError = true;
            } catch (Exception exception) {
                // The flag is static, so across all instances only the first failure in a run of
                // failures is logged, to avoid repeating the same warning.
                if (_logOnReleaseError) {
                    Log.Warn(ChangeManagement.ServiceLoggingCategory, "Problems releasing Secure Delegator. Details: " + exception.Message);
                    _logOnReleaseError = false;
                }
            }
        }

        public override void Dispose() {
            try {
                if (SecureDelegator != null) {
                    SecureDelegator.OnDispose();
                    // Reset only when a delegator existed and disposed without throwing.
                    _logOnDisposeError = true;
                }
            } catch (Exception exception) {
                if (_logOnDisposeError) {
                    Log.Warn(ChangeManagement.ServiceLoggingCategory, "Problems disposing Secure Delegator. Details: " + exception.Message);
                    _logOnDisposeError = false;
                }
            } finally {
                SecureDelegator = null;
                _credentials = null;
                _observer = null;
            }
        }

        /// <summary>
        /// Throws NullReferenceException if called after Dispose, since the delegator is then null.
        /// </summary>
        public override InstanceInformation GetInstanceInformation() {
            return SecureDelegator.GetInstanceInformation();
        }

        /// <summary>
        /// Shared by all interceptor instances, not per instance.
        /// </summary>
        private static Boolean _logOnReleaseError = true;
        private static Boolean _logOnDisposeError = true;

        #endregion
    
        #region Observability

        /// <summary>
        /// Cleared by Dispose along with the delegator and credentials.
        /// </summary>
        public override AbstractChangeManagementObserver Observer
        {
            get { return _observer; }
            set { _observer = value;}
        }

        #endregion
    }
}
