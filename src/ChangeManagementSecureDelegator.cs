/*
 * Runs the change-management service's operations on the database session each caller passes in:
 * it tracks requests for change on work orders, matches work orders to enabled policies, records
 * reviewer decisions, administers policies, sends manual e-mails and builds search results and
 * text previews. The class holds no fields, so each method works only through its arguments and
 * static DAO and notifier calls. A matched policy becomes a request through ApplyPolicy, which
 * opens one pending decision per reviewer. Reviewers then approve, reject or ask for information,
 * and Decide settles the request under the policy's approval workflow.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;

using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Search;
using TrackIt.Core.Security;
using TrackIt.Framework.Component;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Common;

namespace TrackIt.Business.ChangeManagement
{
    /// <summary>
    /// Does the work of the change-management service over the caller's session, checking the
    /// caller's rights where an operation is guarded.
    /// </summary>
    public class ChangeManagementSecureDelegator : IChangeManagementSecureDelegator
    {
        #region Constants

        /// <summary>
        /// Approval workflow ids compared with ChangeManagementPolicy.ApprovalWorkflowId. Workflow
        /// 1 is what BuildChangeManagementPolicy sets on a new policy. Workflow 2 makes any single
        /// answer final in Decide and picks the "First reviewer decides" label in the policy
        /// preview.
        /// </summary>
        private const int AllReviewersApproveWorkflowId = 1;
        private const int FirstReviewerDecidesWorkflowId = 2;

        #endregion Constants

        #region Change control

        public bool HasPendingRequestForChange(SecurityCredentials credentials, DBSession dbSession, int workOrderId)
        {
            // A request counts as pending while it is neither decided nor cancelled. A decided
            // request that was later cancelled is therefore not pending, and a work order with no
            // requests returns false.
            foreach (RequestForChange requestForChange in FindRequestForChanges(dbSession, workOrderId))
            {
                if (!requestForChange.IsDecided && !requestForChange.IsCancelled)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsChangeControlled(SecurityCredentials credentials, DBSession dbSession, int workOrderId)
        {
            RequestForChange requestForChange;
            // The found request goes to a local that is discarded, because this overload only
            // reports whether one exists.
            return IsChangeControlled(credentials, dbSession, workOrderId, out requestForChange);
        }

        public bool IsChangeControlled(SecurityCredentials credentials, DBSession dbSession, WorkOrder workOrder)
        {
            // Passes only the Id, so the work order's own fields play no part in the check.
            return IsChangeControlled(credentials, dbSession, workOrder.Id);
        }

        /// <summary>
        /// The work order's latest request that is not cancelled, else null.
        /// </summary>
        public bool IsChangeControlled(SecurityCredentials credentials, DBSession dbSession, int workOrderId, out RequestForChange requestForChange)
        {
            // Cleared first so the out value is null when the list is empty or every request is
            // cancelled.
            requestForChange = null;
            // Keeps overwriting, so the last non-cancelled request in the DAO's list order wins.
            // For example, with A (open), B (cancelled) and C (open), the result is C; with A
            // (open) and B (cancelled), it is A.
            foreach (RequestForChange candidate in FindRequestForChanges(dbSession, workOrderId))
            {
                if (!candidate.IsCancelled)
                {
                    requestForChange = candidate;
                }
            }
            return requestForChange != null;
        }

        public bool IsChangeControlled(SecurityCredentials credentials, DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange)
        {
            return IsChangeControlled(credentials, dbSession, workOrder.Id, out requestForChange);
        }

        /// <summary>
        /// The work order's latest request, or null.
        /// </summary>
        public RequestForChange GetRequestForChange(SecurityCredentials credentials, DBSession dbSession, WorkOrder workOrder)
        {
            Demand(credentials, ChangeManagementSecurableOperations.ViewRequestForChange);
            IList requestForChanges = FindRequestForChanges(dbSession, workOrder.Id);
            // Takes the last list entry whether or not it is cancelled, unlike IsChangeControlled,
            // which skips cancelled ones. The result can therefore be a cancelled request.
            return requestForChanges.Count == 0 ? null : (RequestForChange)requestForChanges[requestForChanges.Count - 1];
        }

        public RequestForChange GetRequestForChange(SecurityCredentials credentials, DBSession dbSession, int requestForChangeId)
        {
            Demand(credentials, ChangeManagementSecurableOperations.ViewRequestForChange);
            // Throws RequestForChangeNotFoundException for an unknown id instead of returning
            // null.
            return RetrieveRequestForChange(dbSession, requestForChangeId);
        }

        public IList FindRequestForChangesByWorkOrderIdList(SecurityCredentials credentials, DBSession session, IList ids)
        {
            return RequestForChangeDAO.FindRequestForChangesByWorkOrderIdList(session, ids);
        }

        public void CancelRequestForChange(SecurityCredentials credentials, DBSession dbSession, RequestForChange requestForChange)
        {
            // Both flags are set in memory before the single Update, so they are stored together.
            // The request's decisions are left as they are.
            requestForChange.IsCancelled = true;
            requestForChange.IsCancelledSinceLastMonitor = true;
            RequestForChangeDAO.Update(dbSession, requestForChange);
        }

        #endregion Change control

        #region Policy matching

        public bool TryGetPolicy(SecurityCredentials credentials, DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy)
        {
            // The cast selects the IWorkOrderPolicyFields overload. Without it, overload
            // resolution would pick this WorkOrder overload again and the call would recurse
            // without end.
            return TryGetPolicy(credentials, dbSession, (IWorkOrderPolicyFields)workOrder, out matchingPolicy);
        }

        public bool TryGetPolicy(SecurityCredentials credentials, DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy)
        {
            // Only Type, Category and Priority of the fields take part in matching; see Matches.
            return TryMatchPolicy(ChangeManagementPolicyDAO.FindAllEnabledChangeManagementPolicies(dbSession), workOrderPolicyFields, out matchingChangeManagementPolicy);
        }

        public bool HasMatchingPolicies(SecurityCredentials credentials, DBSession dbSession, WorkOrder workOrder, bool checkAssignments, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder)
        {
            // The policy list is read once and reused for the work order and every assignment, so
            // all of them are matched against the same snapshot.
            ChangeManagementPolicyCollection policies = ChangeManagementPolicyDAO.FindAllEnabledChangeManagementPolicies(dbSession);
            changeManagementPoliciesByWorkOrder = new ChangeManagementPoliciesByWorkOrder();
            AddMatchingPolicy(policies, workOrder, changeManagementPoliciesByWorkOrder);
            // Without checkAssignments, only the work order itself is matched. The result is true
            // when at least one of the checked work orders got an entry.
            if (checkAssignments)
            {
                foreach (WorkOrder assignment in workOrder.Assignments)
                {
                    AddMatchingPolicy(policies, assignment, changeManagementPoliciesByWorkOrder);
                }
            }
            return changeManagementPoliciesByWorkOrder.Count > 0;
        }

        public bool HasAssignmentsMatchingPolicies(SecurityCredentials credentials, DBSession dbSession, IncidentTemplate incidentTemplate, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate)
        {
            ChangeManagementPolicyCollection policies = ChangeManagementPolicyDAO.FindAllEnabledChangeManagementPolicies(dbSession);
            changeManagementPoliciesByAssignmentTemplate = new ChangeManagementPoliciesByWorkOrder();
            // The template itself is never matched, only its assignments. A template with no
            // assignments returns false with an empty map.
            foreach (WorkOrder assignment in incidentTemplate.Assignments)
            {
                AddMatchingPolicy(policies, assignment, changeManagementPoliciesByAssignmentTemplate);
            }
            return changeManagementPoliciesByAssignmentTemplate.Count > 0;
        }

        /// <summary>
        /// A new request for the work order under the policy, with a pending decision for each
        /// reviewer.
        /// </summary>
        public void ApplyPolicy(SecurityCredentials credentials, DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy)
        {
            RequestForChange requestForChange = new RequestForChange();
            requestForChange.WorkOrderId = workOrder.Id;
            requestForChange.PolicyId = changeManagementPolicy.Id;
            // Local time, as DateTime.Now gives it.
            requestForChange.CreatedDate = DateTime.Now;
            // A policy with no reviewers would give a request with no decisions;
            // PersistChangeManagementPolicy refuses to store such a policy.
            foreach (User reviewer in changeManagementPolicy.Reviewers)
            {
                Decision decision = new Decision();
                decision.RequestForChange = requestForChange;
                decision.DecisionReviewer = reviewer;
                decision.Status = DecisionStatusType.Pending;
                decision.IsActiveSinceLastMonitor = true;
                requestForChange.Decisions.Add(decision);
            }
            // The request is inserted once, after all its decisions are attached, so the decisions
            // reach the DAO with the request.
            RequestForChangeDAO.Insert(dbSession, requestForChange);
        }

        #endregion Policy matching

        #region Decisions

        public void ApproveRequestForChange(SecurityCredentials credentials, DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
            Decide(dbSession, decisionId, userId, DecisionStatusType.Approved, noteCreatedBy, noteText);
        }

        public void ApproveRequestForChange(SecurityCredentials credentials, DBSession dbSession, int decisionId, int userId, string noteCreatedBy)
        {
            // Passes null note text, so UpdateDecision adds no note and noteCreatedBy is not used.
            Decide(dbSession, decisionId, userId, DecisionStatusType.Approved, noteCreatedBy, null);
        }

        public void RejectRequestForChange(SecurityCredentials credentials, DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
            Decide(dbSession, decisionId, userId, DecisionStatusType.Rejected, noteCreatedBy, noteText);
        }

        public void RequestInformation(SecurityCredentials credentials, DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
            // Unlike approval or rejection, this does not record the user or run the
            // final-decision check, so the request stays undecided. Under workflow 1, a decision
            // left in InformationRequested keeps TrueForAll in Decide false until it returns to
            // Pending and is approved.
            Decision decision = RetrieveDecision(dbSession, decisionId);
            decision.Status = DecisionStatusType.InformationRequested;
            decision.IsInformationRequestSinceLastMonitor = true;
            UpdateDecision(dbSession, decision, null, noteCreatedBy, noteText);
        }

        public void RespondToInformationRequest(SecurityCredentials credentials, DBSession dbSession, int decisionId, string noteCreatedBy, string noteText)
        {
            Decision decision = RetrieveDecision(dbSession, decisionId);
            // Returns the decision to Pending so the reviewer can answer again; the request is not
            // re-evaluated here.
            decision.Status = DecisionStatusType.Pending;
            decision.IsInformationResponseSinceLastMonitor = true;
            UpdateDecision(dbSession, decision, null, noteCreatedBy, noteText);
        }

        public void ReassignDecisionReviewer(SecurityCredentials credentials, DBSession dbSession, int decisionId, User user)
        {
            // Checked before the decision is read, so a refused caller also gets no
            // DecisionNotFoundException for a bad id.
            Demand(credentials, ChangeManagementSecurableOperations.ReassignDecisionReviewer);
            Decision decision = RetrieveDecision(dbSession, decisionId);
            // Only the reviewer and its flag change; the status is kept, and passing null note
            // text means no note is written.
            decision.DecisionReviewer = user;
            decision.IsReviewerAssignedSinceLastMonitor = true;
            UpdateDecision(dbSession, decision, null, null, null);
        }

        /// <summary>
        /// The decision with its request.
        /// </summary>
        public Decision GetDecision(SecurityCredentials credentials, DBSession dbSession, int decisionId)
        {
            return RetrieveDecision(dbSession, decisionId);
        }

        public int GetViewableDecisionCountForReviewer(SecurityCredentials credentials, DBSession session, int userId)
        {
            return DecisionDAO.GetViewableDecisionCountForReviewer(session, userId);
        }

        #endregion Decisions

        #region Policy administration

        /// <summary>
        /// A new, enabled policy under the all-reviewers-approve workflow, with every notification on.
        /// </summary>
        public ChangeManagementPolicy BuildChangeManagementPolicy(SecurityCredentials credentials)
        {
            ChangeManagementPolicy policy = new ChangeManagementPolicy();
            policy.Enabled = true;
            // New policies start on workflow 1 (all reviewers approve); callers change
            // ApprovalWorkflowId to choose workflow 2.
            policy.ApprovalWorkflowId = AllReviewersApproveWorkflowId;
            policy.NotifyReviewersOfActive = true;
            policy.NotifyReviewersOfCancelled = true;
            policy.NotifyReviewersOfFinalDecision = true;
            policy.NotifyReviewersOfInformationResponse = true;
            policy.NotifyReviewersOfOverdue = true;
            policy.NotifyTechnicianOfFinalDecision = true;
            policy.NotifyTechnicianOfRequestForInformation = true;
            return policy;
        }

        public void PersistChangeManagementPolicy(SecurityCredentials credentials, DBSession dbSession, ChangeManagementPolicy changeManagementPolicy)
        {
            // Checked before the criteria test, so a policy that has neither reviewers nor
            // criteria reports the reviewer-count error.
            if (changeManagementPolicy.Reviewers.Count == 0)
            {
                throw new ChangeManagementException(ChangeManagementErrorCode.PolicyReviewersCountError);
            }
            // With all three criteria empty or null, Matches is true for every field, so the
            // policy would match every work order. For example, Type "", Category null and
            // Priority "" all count as empty and are refused with GlobalPolicyNotAllowedError.
            if (changeManagementPolicy.Type.IsEmptyOrNullString() && changeManagementPolicy.Category.IsEmptyOrNullString() && changeManagementPolicy.Priority.IsEmptyOrNullString())
            {
                throw new ChangeManagementException(ChangeManagementErrorCode.GlobalPolicyNotAllowedError);
            }
            ChangeManagementPolicyDAO.Persist(dbSession, changeManagementPolicy);
        }

        public void DeleteChangeManagementPolicy(SecurityCredentials credentials, DBSession dbSession, ChangeManagementPolicy changeManagementPolicy)
        {
            ChangeManagementPolicyDAO.Delete(dbSession, changeManagementPolicy);
        }

        public ChangeManagementPolicyCollection GetAllChangeManagementPolicies(SecurityCredentials credentials, DBSession session)
        {
            // Uses the same DAO query that policy matching uses.
            return ChangeManagementPolicyDAO.FindAllEnabledChangeManagementPolicies(session);
        }

        public ChangeManagementPolicy GetChangeManagementPolicy(SecurityCredentials credentials, DBSession session, object id)
        {
            return ChangeManagementPolicyDAO.Retrieve(session, id);
        }

        public ApprovalWorkflowInfoCollection GetAllApprovalWorkflowInfos(SecurityCredentials credentials, DBSession session)
        {
            return ApprovalWorkflowDAO.GetAllInfos(session);
        }

        public bool IsChangeReviewerOnPolicy(SecurityCredentials credentials, DBSession dbSession, User user)
        {
            return ChangeManagementPolicyDAO.IsReviewerOnAnyPolicy(dbSession, user.Id);
        }

        #endregion Policy administration

        #region Manual e-mails

        public void SendReviewersManualEmail(SecurityCredentials credentials, DBSession dbSession, int requestForChangeId)
        {
            // The request is loaded first, so an unknown id throws
            // RequestForChangeNotFoundException before any mail is built.
            ChangeManagementNotifier.SendReviewersManualEmail(dbSession, RetrieveRequestForChange(dbSession, requestForChangeId));
        }

        public void SendReviewerManualEmail(SecurityCredentials credentials, DBSession dbSession, int decisionId)
        {
            ChangeManagementNotifier.SendReviewerManualEmail(dbSession, RetrieveDecision(dbSession, decisionId));
        }

        /// <summary>
        /// The reviewer's message when a decision is given, else the reviewers' message.
        /// </summary>
        public Message BuildManualNotificationMessageFromTemplate(SecurityCredentials credentials, DBSession session, RequestForChange rfc, Decision decision)
        {
            // rfc is read only when decision is null.
            if (decision != null)
            {
                return ChangeManagementNotifier.BuildReviewerManualEmailMessage(session, decision);
            }
            return ChangeManagementNotifier.BuildReviewersManualEmailMessage(session, rfc);
        }

        #endregion Manual e-mails

        #region Search and previews

        public SearchHandler SearchChangeManagement(SecurityCredentials credentials, DBSession session, string searchTerms)
        {
            // Runs no query; it only holds the terms for a later call to
            // GetChangeManagementSearchResults with this handler.
            return new SearchHandler(searchTerms);
        }

        /// <summary>
        /// One table of the requests whose work order summary or policy name contains the terms.
        /// </summary>
        public DataSet GetChangeManagementSearchResults(SecurityCredentials credentials, DBSession session, SearchHandler searchHandler)
        {
            DataSet searchResults = new DataSet();
            // The DAO's result is added as the DataSet's only table.
            searchResults.Tables.Add(RequestForChangeDAO.Search(session, searchHandler.SearchTerms));
            return searchResults;
        }

        /// <summary>
        /// The work order, policy and state of the request, and each reviewer with status and notes.
        /// </summary>
        public string GetRequestForChangePreview(SecurityCredentials credentials, DBSession dbSession, int id)
        {
            Demand(credentials, ChangeManagementSecurableOperations.ViewRequestForChange);
            RequestForChange requestForChange = RetrieveRequestForChange(dbSession, id);
            WorkOrder workOrder = WorkOrderDAO.Retrieve(dbSession, requestForChange.WorkOrderId);
            ChangeManagementPolicy policy = ChangeManagementPolicyDAO.Retrieve(dbSession, requestForChange.PolicyId);
            // The order of tests sets precedence: Cancelled beats the decision. A request that was
            // approved and later cancelled shows "Cancelled", and "Rejected" means decided and not
            // approved.
            string state = requestForChange.IsCancelled ? "Cancelled" : !requestForChange.IsDecided ? "Pending" : requestForChange.IsApproved ? "Approved" : "Rejected";

            StringBuilder preview = new StringBuilder();
            // The "g" format gives the short date and short time in the current culture.
            preview.AppendLine("Request for Change " + requestForChange.Id + " (created " + requestForChange.CreatedDate.ToString("g") + ")");
            preview.AppendLine("Work order: " + requestForChange.WorkOrderId + (workOrder == null ? string.Empty : " " + workOrder.Summary));
            preview.AppendLine("Policy: " + (policy == null ? requestForChange.PolicyId.ToString() : policy.Name));
            preview.AppendLine("State: " + state);
            // Each reviewer gets one line, and each of its notes follows, indented four spaces.
            foreach (Decision decision in requestForChange.Decisions)
            {
                preview.AppendLine("Reviewer " + decision.DecisionReviewer.Name + ": " + decision.Status);
                foreach (string note in decision.Notes)
                {
                    preview.AppendLine("    " + note);
                }
            }
            return preview.ToString();
        }

        /// <summary>
        /// The policy's name, criteria, reviewers, workflow and the notifications that are on.
        /// </summary>
        public string GetChangeManagementPolicyPreview(SecurityCredentials credentials, ChangeManagementPolicy policy)
        {
            StringBuilder preview = new StringBuilder();
            preview.AppendLine("Policy: " + policy.Name + (policy.Enabled ? string.Empty : " (disabled)"));
            preview.AppendLine("Type: " + policy.Type);
            preview.AppendLine("Category: " + policy.Category);
            preview.AppendLine("Priority: " + policy.Priority);
            // Reviewer names are joined with ", "; a policy with no reviewers shows an empty list.
            preview.AppendLine("Reviewers: " + string.Join(", ", policy.Reviewers.ConvertAll(r => r.Name)));
            // Any id other than 2, including one that is not defined here, is shown as "All
            // reviewers approve".
            preview.AppendLine("Approval workflow: " + (policy.ApprovalWorkflowId == FirstReviewerDecidesWorkflowId ? "First reviewer decides" : "All reviewers approve"));
            // Only the notifications that are on are listed, so a policy with all of them off
            // shows the header alone.
            preview.AppendLine("Notifications:");
            AppendNotification(preview, policy.NotifyReviewersOfActive, "reviewers of an active decision");
            AppendNotification(preview, policy.NotifyReviewersOfInformationResponse, "reviewers of an information response");
            AppendNotification(preview, policy.NotifyReviewersOfFinalDecision, "reviewers of the final decision");
            AppendNotification(preview, policy.NotifyReviewersOfCancelled, "reviewers of a cancelled request");
            AppendNotification(preview, policy.NotifyReviewersOfOverdue, "reviewers of an overdue request");
            AppendNotification(preview, policy.NotifyTechnicianOfRequestForInformation, "technician of a request for information");
            AppendNotification(preview, policy.NotifyTechnicianOfFinalDecision, "technician of the final decision");
            return preview.ToString();
        }

        #endregion Search and previews

        #region Component lifecycle

        public InstanceInformation GetInstanceInformation()
        {
            // Names the component and the machine the instance runs on.
            return new InstanceInformation("ChangeManagement", Environment.MachineName);
        }

        /// <summary>
        /// The lifecycle hooks have no work to do, since the class keeps no state to set up or
        /// release.
        /// </summary>
        public void OnInit(object initData)
        {
        }

        public void OnReinit(object initData)
        {
        }

        public void OnRegister()
        {
        }

        public void OnRelease()
        {
        }

        public void OnDispose()
        {
        }

        public void Dispose()
        {
        }

        #endregion Component lifecycle

        #region Private methods

        /// <summary>
        /// Refuses a caller who is not granted the operation.
        /// </summary>
        private static void Demand(SecurityCredentials credentials, SecurableOperation operation)
        {
            // A null credentials object is refused as well, so no guarded operation runs without
            // one.
            if (credentials == null || !credentials.IsGranted(operation))
            {
                // AccessDenied's default message is "Access denied: {0}.", and the operation's
                // display name is passed to fill {0}.
                throw new ChangeManagementException(ErrorCode.AccessDenied, operation.DisplayName);
            }
        }

        private static IList FindRequestForChanges(DBSession dbSession, int workOrderId)
        {
            // Reuses the list query by wrapping the single id in a one-element array. Callers that
            // take "the last" request rely on the DAO's order.
            return RequestForChangeDAO.FindRequestForChangesByWorkOrderIdList(dbSession, new int[] { workOrderId });
        }

        private static RequestForChange RetrieveRequestForChange(DBSession dbSession, int requestForChangeId)
        {
            // Turns a missing row into RequestForChangeNotFoundException, so callers never get
            // null; RetrieveDecision does the same for decisions.
            RequestForChange requestForChange = RequestForChangeDAO.Retrieve(dbSession, requestForChangeId);
            if (requestForChange == null)
            {
                throw new RequestForChangeNotFoundException(null, requestForChangeId);
            }
            return requestForChange;
        }

        private static Decision RetrieveDecision(DBSession dbSession, int decisionId)
        {
            Decision decision = DecisionDAO.Retrieve(dbSession, decisionId);
            if (decision == null)
            {
                throw new DecisionNotFoundException(null, decisionId);
            }
            return decision;
        }

        /// <summary>
        /// The first enabled policy, by Id, each of whose non-empty criteria equals the field, case
        /// ignored.
        /// </summary>
        private static bool TryMatchPolicy(ChangeManagementPolicyCollection policies, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingPolicy)
        {
            // All three criteria must match. For example, a policy with Type "Hardware", no
            // Category and Priority "high" matches a work order with Type "hardware", Category
            // "Printer" and Priority "High".
            matchingPolicy = policies.Find(policy => Matches(policy.Type, workOrderPolicyFields.Type) &&
                                                     Matches(policy.Category, workOrderPolicyFields.Category) &&
                                                     Matches(policy.Priority, workOrderPolicyFields.Priority));
            return matchingPolicy != null;
        }

        private static bool Matches(string criterion, string field)
        {
            // An empty or null criterion matches any field, including a null one. A set criterion
            // is compared ordinally, ignoring case, so a null field never matches it.
            return criterion.IsEmptyOrNullString() || string.Equals(criterion, field, StringComparison.OrdinalIgnoreCase);
        }

        private static void AddMatchingPolicy(ChangeManagementPolicyCollection policies, WorkOrder workOrder, ChangeManagementPoliciesByWorkOrder policiesByWorkOrder)
        {
            ChangeManagementPolicy matchingPolicy;
            // A work order with no matching policy adds no entry, so the map's Count counts only
            // matched work orders.
            if (TryMatchPolicy(policies, workOrder, out matchingPolicy))
            {
                policiesByWorkOrder.Add(workOrder, matchingPolicy);
            }
        }

        /// <summary>
        /// Records the reviewer's approval or rejection, then lets the policy's approval workflow
        /// decide the request: under the first every reviewer must approve and a rejection decides,
        /// under the second the first answer decides. On a final decision the decisions still
        /// active close as NoResponse.
        /// </summary>
        private static void Decide(DBSession dbSession, int decisionId, int userId, DecisionStatusType status, string noteCreatedBy, string noteText)
        {
            Decision decision = RetrieveDecision(dbSession, decisionId);
            // The reviewer's own decision is stored, with its note and deciding user, before the
            // request is evaluated, whether or not the answer turns out final.
            decision.Status = status;
            UpdateDecision(dbSession, decision, userId, noteCreatedBy, noteText);

            RequestForChange requestForChange = decision.RequestForChange;
            ChangeManagementPolicy policy = ChangeManagementPolicyDAO.Retrieve(dbSession, requestForChange.PolicyId);
            // The tests run in order: any rejection is final under either workflow, then workflow
            // 2 makes any answer final, else every decision must be Approved. For example, with
            // three reviewers on workflow 1 and two already approved, a third approval makes
            // TrueForAll true and approves the request.
            bool isFinalDecision = (status == DecisionStatusType.Rejected) ||
                                   (policy.ApprovalWorkflowId == FirstReviewerDecidesWorkflowId) ||
                                   requestForChange.Decisions.TrueForAll(d => d.Status == DecisionStatusType.Approved);
            if (isFinalDecision)
            {
                requestForChange.IsDecided = true;
                // The deciding answer sets the outcome; under workflow 2, a first approval marks
                // the request approved even though the other reviewers have not answered.
                requestForChange.IsApproved = (status == DecisionStatusType.Approved);
                requestForChange.IsFinalDecisionSinceLastMonitor = true;
                // The request is stored as decided before the remaining active decisions are
                // closed.
                RequestForChangeDAO.Update(dbSession, requestForChange);
                // Whatever ActiveDecisions still holds is closed as NoResponse with no deciding
                // user, so those reviewers can no longer change the outcome.
                foreach (Decision activeDecision in requestForChange.ActiveDecisions)
                {
                    activeDecision.Status = DecisionStatusType.NoResponse;
                    DecisionDAO.Update(dbSession, activeDecision, null);
                }
            }
        }

        /// <summary>
        /// Stores the decision, and its note when one is given.
        /// </summary>
        private static void UpdateDecision(DBSession dbSession, Decision decision, int? decidedByUserId, string noteCreatedBy, string noteText)
        {
            // decidedByUserId is set only by Decide; information requests, responses and
            // reassignments pass null.
            DecisionDAO.Update(dbSession, decision, decidedByUserId);
            // A null or empty note text writes no note, so noteCreatedBy may then be null.
            if (noteText.IsNotEmptyOrNullString())
            {
                DecisionDAO.AddNote(dbSession, decision, noteCreatedBy, noteText);
            }
        }

        private static void AppendNotification(StringBuilder preview, bool isOn, string description)
        {
            if (isOn)
            {
                preview.AppendLine("    Notify " + description);
            }
        }

        #endregion Private methods
    }
}
