/*
 * Setup must happen in order: assign SecureDelegator through its property, call OnInit to store
 * the credentials, and only then make service calls, since no service method checks for a missing
 * delegator. Observer is optional and can be attached or removed at any time. The lifecycle calls
 * other than OnInit pass through to the delegator. Dispose clears the delegator, credentials and
 * observer, after which no call can be forwarded until a delegator is assigned again.
 */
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
    /// captured in OnInit. When an observer is set, each call invokes its Pre hook before and its
    /// Post hook after the delegator, with the same arguments; an out hook gets a local of its own,
    /// so it cannot replace the delegator's result.
    /// </summary>
    [DebuggerNonUserCode]
    public class ChangeManagementInterceptor : ChangeManagement 
    {
        #region Private members

        /// <summary>
        /// Set only in OnInit and cleared in Dispose; while it is null, every delegator call
        /// receives null credentials.
        /// </summary>
        private SecurityCredentials _credentials;
        /// <summary>
        /// Service methods dereference this without a null test, so it must be assigned before the
        /// first service call.
        /// </summary>
        private IChangeManagementSecureDelegator _secureDelegator;
        /// <summary>
        /// Optional; each method tests it before each hook, so a null observer simply skips both
        /// hooks.
        /// </summary>
        private AbstractChangeManagementObserver _observer;

        #endregion

        #region Public properties

        /// <summary>
        /// Dispose clears the delegator through this setter. Assigning a delegator again after
        /// Dispose lets forwarding resume, but the credentials stay null until OnInit runs again.
        /// </summary>
        public IChangeManagementSecureDelegator SecureDelegator {
            get { return _secureDelegator; }
            set { _secureDelegator = value; }
        }

        /// <summary>
        /// Host and Port hold fixed values, and their setters discard assignments: Host still reads
        /// "N/A" after being set, and Port always reads -1.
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

        /// <summary>
        /// Each method in this region runs the Pre hook, then the delegator, then the Post hook.
        /// Nothing is wrapped in try, so a throwing Pre hook prevents the delegator call, and a
        /// delegator exception skips the Post hook and reaches the caller unchanged.
        /// </summary>
        public override bool HasPendingRequestForChange(DBSession dbSession, Int32 workOrderId) {
            if (Observer != null) Observer.PreHasPendingRequestForChange(dbSession, workOrderId);
            // The result is held in a local so the Post hook can run before it is returned.
            Boolean result = SecureDelegator.HasPendingRequestForChange(_credentials, dbSession, workOrderId);
            if (Observer != null) Observer.PostHasPendingRequestForChange(dbSession, workOrderId);
            return result;
        }

        /// <summary>
        /// The two IsChangeControlled overloads without out parameters map to delegator overloads
        /// of the same shape, by id or by WorkOrder.
        /// </summary>
        public override bool IsChangeControlled(DBSession dbSession, Int32 workOrderId) {
            if (Observer != null) Observer.PreIsChangeControlled(dbSession, workOrderId);
            Boolean result = SecureDelegator.IsChangeControlled(_credentials, dbSession, workOrderId);
            if (Observer != null) Observer.PostIsChangeControlled(dbSession, workOrderId);
            return result;
        }

        public override bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder) {
            if (Observer != null) Observer.PreIsChangeControlled(dbSession, workOrder);
            Boolean result = SecureDelegator.IsChangeControlled(_credentials, dbSession, workOrder);
            if (Observer != null) Observer.PostIsChangeControlled(dbSession, workOrder);
            return result;
        }

        /// <summary>
        /// observedRequestForChange exists only to satisfy the hooks' out parameters. Post
        /// overwrites Pre's value, which is never read. When Observer is null the local stays
        /// unassigned, which C# allows because nothing reads it.
        /// </summary>
        public override bool IsChangeControlled(DBSession dbSession, Int32 workOrderId, out RequestForChange requestForChange) {
            RequestForChange observedRequestForChange;
            if (Observer != null) Observer.PreIsChangeControlled(dbSession, workOrderId, out observedRequestForChange);
            // The caller's out parameter goes straight to the delegator, so only the delegator
            // decides which RequestForChange the caller receives.
            Boolean result = SecureDelegator.IsChangeControlled(_credentials, dbSession, workOrderId, out requestForChange);
            if (Observer != null) Observer.PostIsChangeControlled(dbSession, workOrderId, out observedRequestForChange);
            return result;
        }

        public override bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange) {
            RequestForChange observedRequestForChange;
            if (Observer != null) Observer.PreIsChangeControlled(dbSession, workOrder, out observedRequestForChange);
            Boolean result = SecureDelegator.IsChangeControlled(_credentials, dbSession, workOrder, out requestForChange);
            if (Observer != null) Observer.PostIsChangeControlled(dbSession, workOrder, out observedRequestForChange);
            return result;
        }

        /// <summary>
        /// Policy lookup uses the same out pattern: observedMatchingPolicy absorbs the hooks'
        /// assignments, and matchingPolicy comes only from the delegator.
        /// </summary>
        public override bool TryGetPolicy(DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy) {
            ChangeManagementPolicy observedMatchingPolicy;
            if (Observer != null) Observer.PreTryGetPolicy(dbSession, workOrder, out observedMatchingPolicy);
            Boolean result = SecureDelegator.TryGetPolicy(_credentials, dbSession, workOrder, out matchingPolicy);
            if (Observer != null) Observer.PostTryGetPolicy(dbSession, workOrder, out observedMatchingPolicy);
            return result;
        }

        public override bool TryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy) {
            ChangeManagementPolicy observedMatchingChangeManagementPolicy;
            if (Observer != null) Observer.PreTryGetPolicy(dbSession, workOrderPolicyFields, out observedMatchingChangeManagementPolicy);
            Boolean result = SecureDelegator.TryGetPolicy(_credentials, dbSession, workOrderPolicyFields, out matchingChangeManagementPolicy);
            if (Observer != null) Observer.PostTryGetPolicy(dbSession, workOrderPolicyFields, out observedMatchingChangeManagementPolicy);
            return result;
        }

        /// <summary>
        /// Void methods keep the same order with no result to hold; the Post hook runs only after
        /// the delegator has applied the policy without throwing.
        /// </summary>
        public override void ApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy) {
            if (Observer != null) Observer.PreApplyPolicy(dbSession, workOrder, changeManagementPolicy);
            SecureDelegator.ApplyPolicy(_credentials, dbSession, workOrder, changeManagementPolicy);
            if (Observer != null) Observer.PostApplyPolicy(dbSession, workOrder, changeManagementPolicy);
        }

        public override void ApproveRequestForChange(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy, String noteText) {
            if (Observer != null) Observer.PreApproveRequestForChange(dbSession, decisionId, userId, noteCreatedBy, noteText);
            SecureDelegator.ApproveRequestForChange(_credentials, dbSession, decisionId, userId, noteCreatedBy, noteText);
            if (Observer != null) Observer.PostApproveRequestForChange(dbSession, decisionId, userId, noteCreatedBy, noteText);
        }

        /// <summary>
        /// This four-argument overload has no note text and reaches both the delegator's matching
        /// overload and the observer's four-argument hooks.
        /// </summary>
        public override void ApproveRequestForChange(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy)
        {
            if (Observer != null) Observer.PreApproveRequestForChange(dbSession, decisionId, userId, noteCreatedBy);
            SecureDelegator.ApproveRequestForChange(_credentials, dbSession, decisionId, userId, noteCreatedBy);
            if (Observer != null) Observer.PostApproveRequestForChange(dbSession, decisionId, userId, noteCreatedBy);
        }

        /// <summary>
        /// The delegator's RequestForChange is returned as is, and the observer never sees it.
        /// </summary>
        public override RequestForChange GetRequestForChange(DBSession dbSession, WorkOrder workOrder) {
            if (Observer != null) Observer.PreGetRequestForChange(dbSession, workOrder);
            RequestForChange requestForChange = SecureDelegator.GetRequestForChange(_credentials, dbSession, workOrder);
            if (Observer != null) Observer.PostGetRequestForChange(dbSession, workOrder);
            return requestForChange;
        }

        public override RequestForChange GetRequestForChange(DBSession dbSession, Int32 requestForChangeId) {
            if (Observer != null) Observer.PreGetRequestForChange(dbSession, requestForChangeId);
            RequestForChange requestForChange = SecureDelegator.GetRequestForChange(_credentials, dbSession, requestForChangeId);
            if (Observer != null) Observer.PostGetRequestForChange(dbSession, requestForChangeId);
            return requestForChange;
        }

        public override void RejectRequestForChange(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy, String noteText) {
            if (Observer != null) Observer.PreRejectRequestForChange(dbSession, decisionId, userId, noteCreatedBy, noteText);
            SecureDelegator.RejectRequestForChange(_credentials, dbSession, decisionId, userId, noteCreatedBy, noteText);
            if (Observer != null) Observer.PostRejectRequestForChange(dbSession, decisionId, userId, noteCreatedBy, noteText);
        }

        /// <summary>
        /// Unlike the neighbouring decision actions, this passes no userId to the delegator or to
        /// the hooks.
        /// </summary>
        public override void RespondToInformationRequest(DBSession dbSession, Int32 decisionId, String noteCreatedBy, String noteText) {
            if (Observer != null) Observer.PreRespondToInformationRequest(dbSession, decisionId, noteCreatedBy, noteText);
            SecureDelegator.RespondToInformationRequest(_credentials, dbSession, decisionId, noteCreatedBy, noteText);
            if (Observer != null) Observer.PostRespondToInformationRequest(dbSession, decisionId, noteCreatedBy, noteText);
        }

        public override void RequestInformation(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy, String noteText) {
            if (Observer != null) Observer.PreRequestInformation(dbSession, decisionId, userId, noteCreatedBy, noteText);
            SecureDelegator.RequestInformation(_credentials, dbSession, decisionId, userId, noteCreatedBy, noteText);
            if (Observer != null) Observer.PostRequestInformation(dbSession, decisionId, userId, noteCreatedBy, noteText);
        }

        /// <summary>
        /// Keyed by request for change id, while SendReviewerManualEmail below is keyed by decision
        /// id.
        /// </summary>
        public override void SendReviewersManualEmail(DBSession dbSession, Int32 requestForChangeId) {
            if (Observer != null) Observer.PreSendReviewersManualEmail(dbSession, requestForChangeId);
            SecureDelegator.SendReviewersManualEmail(_credentials, dbSession, requestForChangeId);
            if (Observer != null) Observer.PostSendReviewersManualEmail(dbSession, requestForChangeId);
        }

        public override void SendReviewerManualEmail(DBSession dbSession, Int32 decisionId) {
            if (Observer != null) Observer.PreSendReviewerManualEmail(dbSession, decisionId);
            SecureDelegator.SendReviewerManualEmail(_credentials, dbSession, decisionId);
            if (Observer != null) Observer.PostSendReviewerManualEmail(dbSession, decisionId);
        }

        /// <summary>
        /// The new reviewer arrives as a User object, and the same instance goes to both hooks and
        /// the delegator.
        /// </summary>
        public override void ReassignDecisionReviewer(DBSession dbSession, Int32 decisionId, User user)
        {
            if (Observer != null) Observer.PreReassignDecisionReviewer(dbSession, decisionId, user);
            SecureDelegator.ReassignDecisionReviewer(_credentials, dbSession, decisionId, user);
            if (Observer != null) Observer.PostReassignDecisionReviewer(dbSession, decisionId, user);
        }

        /// <summary>
        /// The caller's RequestForChange object is passed to Pre, the delegator and Post in turn.
        /// </summary>
        public override void CancelRequestForChange(DBSession dbSession, RequestForChange requestForChange)
        {
            if (Observer != null) Observer.PreCancelRequestForChange(dbSession, requestForChange);
            SecureDelegator.CancelRequestForChange(_credentials, dbSession, requestForChange);
            if (Observer != null) Observer.PostCancelRequestForChange(dbSession, requestForChange);
        }

        public override bool IsChangeReviewerOnPolicy(DBSession dbSession, User user)
        {
            if (Observer != null) Observer.PreIsChangeReviewerOnPolicy(dbSession, user);
            Boolean result = SecureDelegator.IsChangeReviewerOnPolicy(_credentials, dbSession, user);
            if (Observer != null) Observer.PostIsChangeReviewerOnPolicy(dbSession, user);
            return result;
        }

        /// <summary>
        /// observedChangeManagementPoliciesByAssignmentTemplate plays the same role as
        /// observedRequestForChange above, and only the delegator fills the caller's out
        /// collection.
        /// </summary>
        public override bool HasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate,
            out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate) {
            ChangeManagementPoliciesByWorkOrder observedChangeManagementPoliciesByAssignmentTemplate;
            if (Observer != null) Observer.PreHasAssignmentsMatchingPolicies(dbSession, incidentTemplate, out observedChangeManagementPoliciesByAssignmentTemplate);
            Boolean result = SecureDelegator.HasAssignmentsMatchingPolicies(_credentials, dbSession, incidentTemplate, out changeManagementPoliciesByAssignmentTemplate);
            if (Observer != null) Observer.PostHasAssignmentsMatchingPolicies(dbSession, incidentTemplate, out observedChangeManagementPoliciesByAssignmentTemplate);
            return result;
        }

        /// <summary>
        /// checkAssignments passes unchanged to the delegator and both hooks; the out collection
        /// follows the pattern above.
        /// </summary>
        public override bool HasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, Boolean checkAssignments,
            out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder) {
            ChangeManagementPoliciesByWorkOrder observedChangeManagementPoliciesByWorkOrder;
            if (Observer != null) Observer.PreHasMatchingPolicies(dbSession, workOrder, checkAssignments, out observedChangeManagementPoliciesByWorkOrder);
            Boolean result = SecureDelegator.HasMatchingPolicies(_credentials, dbSession, workOrder, checkAssignments, out changeManagementPoliciesByWorkOrder);
            if (Observer != null) Observer.PostHasMatchingPolicies(dbSession, workOrder, checkAssignments, out observedChangeManagementPoliciesByWorkOrder);
            return result;
        }

        /// <summary>
        /// Takes no session, so the delegator receives only the stored credentials.
        /// </summary>
        public override ChangeManagementPolicy BuildChangeManagementPolicy()
        {
            if (Observer != null) Observer.PreBuildChangeManagementPolicy();
            ChangeManagementPolicy result = SecureDelegator.BuildChangeManagementPolicy(_credentials);
            if (Observer != null) Observer.PostBuildChangeManagementPolicy();
            return result;
        }

        public override void PersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy) {
            if (Observer != null) Observer.PrePersistChangeManagementPolicy(dbSession, changeManagementPolicy);
            SecureDelegator.PersistChangeManagementPolicy(_credentials, dbSession, changeManagementPolicy);
            if (Observer != null) Observer.PostPersistChangeManagementPolicy(dbSession, changeManagementPolicy);
        }

        /// <summary>
        /// The Post hook runs only after the delegator's delete returns; if the delete throws,
        /// observers see only the Pre call.
        /// </summary>
        public override void DeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy) {
            if (Observer != null) Observer.PreDeleteChangeManagementPolicy(dbSession, changeManagementPolicy);
            SecureDelegator.DeleteChangeManagementPolicy(_credentials, dbSession, changeManagementPolicy);
            if (Observer != null) Observer.PostDeleteChangeManagementPolicy(dbSession, changeManagementPolicy);
        }

        /// <summary>
        /// Returns the delegator's Decision; the hooks receive only decisionId.
        /// </summary>
        public override Decision GetDecision(DBSession dbSession, Int32 decisionId) {
            if (Observer != null) Observer.PreGetDecision(dbSession, decisionId);
            Decision decision = SecureDelegator.GetDecision(_credentials, dbSession, decisionId);
            if (Observer != null) Observer.PostGetDecision(dbSession, decisionId);
            return decision;
        }

        /// <summary>
        /// Returns the delegator's SearchHandler. GetChangeManagementSearchResults below takes a
        /// SearchHandler as input, and the interceptor keeps no reference to either.
        /// </summary>
        public override SearchHandler SearchChangeManagement(DBSession session, String searchTerms) {
            if (Observer != null) Observer.PreSearchChangeManagement(session, searchTerms);
            SearchHandler searchHandler = SecureDelegator.SearchChangeManagement(_credentials, session, searchTerms);
            if (Observer != null) Observer.PostSearchChangeManagement(session, searchTerms);
            return searchHandler;
        }

        /// <summary>
        /// The results DataSet comes from the delegator and is returned unchanged.
        /// </summary>
        public override DataSet GetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler) {
            if (Observer != null) Observer.PreGetChangeManagementSearchResults(session, searchHandler);
            DataSet searchResults = SecureDelegator.GetChangeManagementSearchResults(_credentials, session, searchHandler);
            if (Observer != null) Observer.PostGetChangeManagementSearchResults(session, searchHandler);
            return searchResults;
        }

        /// <summary>
        /// Neither hook sees the Message the delegator builds from the request for change and the
        /// decision.
        /// </summary>
        public override Message BuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, Decision decision) {
            if (Observer != null) Observer.PreBuildManualNotificationMessageFromTemplate(session, rfc, decision);
            Message message = SecureDelegator.BuildManualNotificationMessageFromTemplate(_credentials, session, rfc, decision);
            if (Observer != null) Observer.PostBuildManualNotificationMessageFromTemplate(session, rfc, decision);
            return message;
        }

        public override String GetRequestForChangePreview(DBSession dbSession, Int32 id) {
            if (Observer != null) Observer.PreGetRequestForChangePreview(dbSession, id);
            String result = SecureDelegator.GetRequestForChangePreview(_credentials, dbSession, id);
            if (Observer != null) Observer.PostGetRequestForChangePreview(dbSession, id);
            return result;
        }

        /// <summary>
        /// Has no DBSession: the delegator gets the credentials and the policy alone.
        /// </summary>
        public override String GetChangeManagementPolicyPreview(ChangeManagementPolicy policy) {
            if (Observer != null) Observer.PreGetChangeManagementPolicyPreview(policy);
            String result = SecureDelegator.GetChangeManagementPolicyPreview(_credentials, policy);
            if (Observer != null) Observer.PostGetChangeManagementPolicyPreview(policy);
            return result;
        }

        public override ChangeManagementPolicyCollection GetAllChangeManagementPolicies(DBSession session) {
            if (Observer != null) Observer.PreGetAllChangeManagementPolicies(session);
            ChangeManagementPolicyCollection result = SecureDelegator.GetAllChangeManagementPolicies(_credentials, session);
            if (Observer != null) Observer.PostGetAllChangeManagementPolicies(session);
            return result;
        }

        public override ApprovalWorkflowInfoCollection GetAllApprovalWorkflowInfos(DBSession session)
        {
            if (Observer != null) Observer.PreGetAllApprovalWorkflowInfos(session);
            ApprovalWorkflowInfoCollection result = SecureDelegator.GetAllApprovalWorkflowInfos(_credentials, session);
            if (Observer != null) Observer.PostGetAllApprovalWorkflowInfos(session);
            return result;
        }

        /// <summary>
        /// The object id is forwarded untouched to both hooks and the delegator.
        /// </summary>
        public override ChangeManagementPolicy GetChangeManagementPolicy(DBSession session, object id) {
            if (Observer != null) Observer.PreGetChangeManagementPolicy(session, id);
            ChangeManagementPolicy result = SecureDelegator.GetChangeManagementPolicy(_credentials, session, id);
            if (Observer != null) Observer.PostGetChangeManagementPolicy(session, id);
            return result;
        }

        /// <summary>
        /// The same ids list object reaches Pre, the delegator and Post, so changes a Pre hook
        /// makes to it affect the lookup.
        /// </summary>
        public override IList FindRequestForChangesByWorkOrderIdList(DBSession session, IList ids) {
            if (Observer != null) Observer.PreFindRequestForChangesByWorkOrderIdList(session, ids);
            IList result = SecureDelegator.FindRequestForChangesByWorkOrderIdList(_credentials, session, ids);
            if (Observer != null) Observer.PostFindRequestForChangesByWorkOrderIdList(session, ids);
            return result;
        }

        public override int GetViewableDecisionCountForReviewer(DBSession session, int userId)
        {
            if (Observer != null) Observer.PreGetViewableDecisionCountForReviewer(session, userId);
            int result = SecureDelegator.GetViewableDecisionCountForReviewer(_credentials, session, userId);
            if (Observer != null) Observer.PostGetViewableDecisionCountForReviewer(session, userId);
            return result;
        }

        #endregion

        #region Component lifecycle methods

        /// <summary>
        /// Stores initData as the credentials with a direct cast, so a non-null value of any other
        /// type throws InvalidCastException. Unlike the other lifecycle methods, it does not call
        /// the delegator.
        /// </summary>
        public override void OnInit(object initData) {
            _credentials = (SecurityCredentials)initData;
        }
	
        /// <summary>
        /// Forwards initData to the delegator only; the stored credentials keep the value set by
        /// OnInit.
        /// </summary>
        public override void OnReinit(object initData) {
            if (SecureDelegator != null) {
                SecureDelegator.OnReinit(initData);
            }
        }

        /// <summary>
        /// Routes the lifecycle dispose into Dispose, which also clears the fields.
        /// </summary>
        public override void OnDispose() {
            Dispose();
        }	

        /// <summary>
        /// Skipped when no delegator is set.
        /// </summary>
        public override void OnRegister() {
            if (SecureDelegator != null) {
                SecureDelegator.OnRegister();
            }
        }
	
        /// <summary>
        /// Any exception from the delegator's release is caught and never rethrown. The warning is
        /// written only while _logOnReleaseError is true.
        /// </summary>
        public override void OnRelease() {
            try {
                SecureDelegator.OnRelease();
                // A success re-arms the warning. For example: release fails (warning logged, flag
                // cleared), fails again (nothing logged), succeeds (flag set), then fails (logged
                // once more).
                _logOnReleaseError = true;
            } catch (Exception exception) {
                if (_logOnReleaseError) {
                    Log.Warn(ChangeManagement.ServiceLoggingCategory, "Problems releasing Secure Delegator. Details: " + exception.Message);
                    _logOnReleaseError = false;
                }
            }
        }

        /// <summary>
        /// Exceptions from the delegator's OnDispose are caught and not rethrown, and are logged
        /// once until the next success using _logOnDisposeError. Calling Dispose again finds a null
        /// delegator and only clears the fields.
        /// </summary>
        public override void Dispose() {
            try {
                if (SecureDelegator != null) {
                    SecureDelegator.OnDispose();
                    _logOnDisposeError = true;
                }
            } catch (Exception exception) {
                if (_logOnDisposeError) {
                    Log.Warn(ChangeManagement.ServiceLoggingCategory, "Problems disposing Secure Delegator. Details: " + exception.Message);
                    _logOnDisposeError = false;
                }
            } finally {
                // Runs whether or not OnDispose threw, so after Dispose every service method finds
                // a null delegator until SecureDelegator is assigned again.
                SecureDelegator = null;
                _credentials = null;
                _observer = null;
            }
        }

        /// <summary>
        /// Calls the delegator directly, with no credentials and no null test.
        /// </summary>
        public override InstanceInformation GetInstanceInformation() {
            return SecureDelegator.GetInstanceInformation();
        }

        /// <summary>
        /// These flags are static, so every instance shares them: a failure logged by one
        /// interceptor silences the same warning from all others until any of them succeeds.
        /// </summary>
        private static Boolean _logOnReleaseError = true;
        private static Boolean _logOnDisposeError = true;

        #endregion
    
        #region Observability

        /// <summary>
        /// Each method reads this property separately before the Pre hook and before the Post hook,
        /// so an observer set or cleared during a call receives only one hook of the pair.
        /// </summary>
        public override AbstractChangeManagementObserver Observer
        {
            get { return _observer; }
            set { _observer = value;}
        }

        #endregion
    }
}
