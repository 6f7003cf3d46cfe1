/*
 * Declares paired hooks that ChangeManagementInterceptor calls around its forwarded service calls.
 * Each Pre method runs just before the secure delegator is invoked, and each Post method runs just
 * after it returns, with the caller's input arguments. Overloads mirror the service's overloads
 * one for one, so a given call reaches only the pair with its exact signature. No hook returns a
 * value or receives the call's result. Every member is abstract, so a subclass must implement all
 * of them, even as empty bodies.
 */
using System;
using System.Collections;
using System.Diagnostics;
using TrackIt.Core.BOM.HelpDesk;
using System.Collections.Generic;
using TrackIt.Core.BOM;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Search;

namespace TrackIt.Business.ChangeManagement
{
    /// <summary>
    /// Marked so that debuggers with Just My Code enabled treat the type as non-user code.
    /// </summary>
    [DebuggerNonUserCode]
    public abstract class AbstractChangeManagementObserver
    {
        /// <summary>
        /// Neither hook sees the Boolean answer; the interceptor holds it in a local and returns it
        /// only after the Post hook finishes.
        /// </summary>
        public abstract void PreHasPendingRequestForChange(DBSession dbSession, Int32 workOrderId);
        public abstract void PostHasPendingRequestForChange(DBSession dbSession, Int32 workOrderId);

        /// <summary>
        /// Four IsChangeControlled pairs follow, one per service overload: by id or by WorkOrder,
        /// each with or without an out RequestForChange.
        /// </summary>
        public abstract void PreIsChangeControlled(DBSession dbSession, Int32 workOrderId);
        public abstract void PostIsChangeControlled(DBSession dbSession, Int32 workOrderId);

        public abstract void PreIsChangeControlled(DBSession dbSession, WorkOrder workOrder);
        public abstract void PostIsChangeControlled(DBSession dbSession, WorkOrder workOrder);

        /// <summary>
        /// The interceptor hands these out hooks a local of its own. C# makes each implementation
        /// assign it, and the value is then dropped, never reaching the caller.
        /// </summary>
        public abstract void PreIsChangeControlled(DBSession dbSession, Int32 workOrderId, out RequestForChange requestForChange);
        /// <summary>
        /// An out argument counts as unassigned on entry, so this Post hook can read neither what
        /// the Pre hook stored nor the request the delegator found.
        /// </summary>
        public abstract void PostIsChangeControlled(DBSession dbSession, Int32 workOrderId, out RequestForChange requestForChange);

        public abstract void PreIsChangeControlled(DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange);
        public abstract void PostIsChangeControlled(DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange);

        /// <summary>
        /// Policy lookup hooks follow the same out pattern: the matched ChangeManagementPolicy is
        /// never shown to them, and anything they assign is discarded.
        /// </summary>
        public abstract void PreTryGetPolicy(DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy);
        public abstract void PostTryGetPolicy(DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy);

        /// <summary>
        /// This pair serves lookups from IWorkOrderPolicyFields instead of a full WorkOrder; only
        /// calls to that service overload reach it.
        /// </summary>
        public abstract void PreTryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy);
        public abstract void PostTryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy);
     
        /// <summary>
        /// A Pre hook that throws stops the delegator from applying the policy, while Post runs
        /// only if the delegator returns without an exception.
        /// </summary>
        public abstract void PreApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy);
        public abstract void PostApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy);

        /// <summary>
        /// Approval comes in two overloads, and the pair below lacks noteText; an observer tracking
        /// every approval must handle both pairs.
        /// </summary>
        public abstract void PreApproveRequestForChange(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy, String noteText);
        public abstract void PostApproveRequestForChange(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy, String noteText);

        public abstract void PreApproveRequestForChange(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy);
        public abstract void PostApproveRequestForChange(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy);

        /// <summary>
        /// Neither hook receives the returned RequestForChange; the WorkOrder overload and the id
        /// overload below are separate pairs.
        /// </summary>
        public abstract void PreGetRequestForChange(DBSession dbSession, WorkOrder workOrder);
        public abstract void PostGetRequestForChange(DBSession dbSession, WorkOrder workOrder);

        public abstract void PreGetRequestForChange(DBSession dbSession, Int32 requestForChangeId);
        public abstract void PostGetRequestForChange(DBSession dbSession, Int32 requestForChangeId);

        /// <summary>
        /// Reject, request-information and respond hooks take a decision id, not a request for
        /// change id; the RespondToInformationRequest hooks also get no userId.
        /// </summary>
        public abstract void PreRejectRequestForChange(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy, String noteText);
        public abstract void PostRejectRequestForChange(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy, String noteText);

        public abstract void PreRespondToInformationRequest(DBSession dbSession, Int32 decisionId, String noteCreatedBy, String noteText);
        public abstract void PostRespondToInformationRequest(DBSession dbSession, Int32 decisionId, String noteCreatedBy, String noteText);
     
        public abstract void PreRequestInformation(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy, String noteText);
        public abstract void PostRequestInformation(DBSession dbSession, Int32 decisionId, Int32 userId, String noteCreatedBy, String noteText);

        /// <summary>
        /// These are keyed by request for change id, while the SendReviewerManualEmail pair below
        /// is keyed by a single decision id.
        /// </summary>
        public abstract void PreSendReviewersManualEmail(DBSession dbSession, Int32 requestForChangeId);
        public abstract void PostSendReviewersManualEmail(DBSession dbSession, Int32 requestForChangeId);

        public abstract void PreSendReviewerManualEmail(DBSession dbSession, Int32 decisionId);
        public abstract void PostSendReviewerManualEmail(DBSession dbSession, Int32 decisionId);
     
        public abstract void PreReassignDecisionReviewer(DBSession dbSession, Int32 decisionId, User user);
        public abstract void PostReassignDecisionReviewer(DBSession dbSession, Int32 decisionId, User user);

        /// <summary>
        /// Receives the RequestForChange object itself rather than an id.
        /// </summary>
        public abstract void PreCancelRequestForChange(DBSession dbSession, RequestForChange requestForChange);
        public abstract void PostCancelRequestForChange(DBSession dbSession, RequestForChange requestForChange);

        public abstract void PreIsChangeReviewerOnPolicy(DBSession dbSession, User user);
        public abstract void PostIsChangeReviewerOnPolicy(DBSession dbSession, User user);

        /// <summary>
        /// Both policy-matching pairs get a throwaway out collection, as the RequestForChange hooks
        /// do; the Boolean and the collection the delegator fills stay hidden from them.
        /// </summary>
        public abstract void PreHasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate);
        public abstract void PostHasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate);

        public abstract void PreHasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, Boolean checkAssignments, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder);
        public abstract void PostHasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, Boolean checkAssignments, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder);

        /// <summary>
        /// Takes no arguments because the service call needs no session, and the newly built policy
        /// is not passed to Post.
        /// </summary>
        public abstract void PreBuildChangeManagementPolicy();
        public abstract void PostBuildChangeManagementPolicy();

        public abstract void PrePersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy);
        public abstract void PostPersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy);

        public abstract void PreDeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy);
        public abstract void PostDeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy);

        /// <summary>
        /// The GetDecision, search and preview hooks get only the lookup inputs, never the
        /// Decision, SearchHandler, DataSet, Message or string that comes back.
        /// </summary>
        public abstract void PreGetDecision(DBSession dbSession, Int32 decisionId);
        public abstract void PostGetDecision(DBSession dbSession, Int32 decisionId);

        public abstract void PreSearchChangeManagement(DBSession session, String searchTerms);
        public abstract void PostSearchChangeManagement(DBSession session, String searchTerms);
     
        /// <summary>
        /// Receives the SearchHandler exactly as the caller supplies it; SearchChangeManagement,
        /// above, is the call that returns one.
        /// </summary>
        public abstract void PreGetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler);
        public abstract void PostGetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler);

        public abstract void PreBuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, Decision decision);
        public abstract void PostBuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, Decision decision);

        public abstract void PreGetRequestForChangePreview(DBSession dbSession, Int32 id);
        public abstract void PostGetRequestForChangePreview(DBSession dbSession, Int32 id);

        /// <summary>
        /// Has no session parameter, matching GetChangeManagementPolicyPreview, which takes only
        /// the policy.
        /// </summary>
        public abstract void PreGetChangeManagementPolicyPreview(ChangeManagementPolicy policy);
        public abstract void PostGetChangeManagementPolicyPreview(ChangeManagementPolicy policy);

        public abstract void PreGetAllChangeManagementPolicies(DBSession session);
        public abstract void PostGetAllChangeManagementPolicies(DBSession session);

        public abstract void PreGetAllApprovalWorkflowInfos(DBSession session);
        public abstract void PostGetAllApprovalWorkflowInfos(DBSession session);

        /// <summary>
        /// The id is typed object and arrives exactly as the caller passed it.
        /// </summary>
        public abstract void PreGetChangeManagementPolicy(DBSession session, object id);
        public abstract void PostGetChangeManagementPolicy(DBSession session, object id);

        /// <summary>
        /// The ids list reaches Pre, the delegator and Post as one object, so a Pre hook that
        /// changes its contents changes what the delegator searches for.
        /// </summary>
        public abstract void PreFindRequestForChangesByWorkOrderIdList(DBSession session, IList ids);
        public abstract void PostFindRequestForChangesByWorkOrderIdList(DBSession session, IList ids);

        /// <summary>
        /// Receives the reviewer's user id; the count the service returns is not passed in.
        /// </summary>
        public abstract void PreGetViewableDecisionCountForReviewer(DBSession session, Int32 userId);
        public abstract void PostGetViewableDecisionCountForReviewer(DBSession session, Int32 userId);
    }
}
