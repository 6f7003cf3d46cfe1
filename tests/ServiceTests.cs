/*
 * Tests the change-management service end to end: policy administration and validation, matching
 * work orders to policies, putting a work order under change control, the reviewer decision
 * workflow, search, operation-based access checks and the component lifecycle. The constructor and
 * helpers create the users, work orders and policies through the base fixture. NewWorkOrder makes
 * a Network/High work order assigned to the technician, and ApplyNewPolicy puts such a work order
 * under a new policy reviewed by Alice and Bob. Decisions only exist after a policy has been
 * persisted and applied, so every decision test starts from ApplyNewPolicy and then acts on
 * decision ids.
 */
using System.Collections;
using System.Data;
using System.Linq;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Framework.ErrorHandling;
using Xunit;

namespace TrackIt.Business.ChangeManagement.Tests
{
    public class ServiceTests : ComponentTestBase
    {
        /// <summary>
        /// Workflow ids are passed to the service as plain ints, and they are constants so that
        /// InlineData attributes can use them. The built default policy reports id 1, and the
        /// preview of a policy with id 2 reads "First reviewer decides".
        /// </summary>
        private const int AllReviewersApprove = 1;
        private const int FirstReviewerDecides = 2;

        /// <summary>
        /// User ids returned by the fixture. xUnit builds a new test class instance for each test,
        /// so every test gets its own three users.
        /// </summary>
        private readonly int _alice;
        private readonly int _bob;
        private readonly int _technician;

        public ServiceTests()
        {
            _alice = AddUser("Alice", "alice@example.test");
            _bob = AddUser("Bob", "bob@example.test");
            _technician = AddUser("Terry", "terry@example.test", true);
        }

        /// <summary>
        /// The defaults are chosen to match the policies created in the tests: type "Network"
        /// matches the "Network" policies, and "High" satisfies the Urgent policy's priority
        /// criterion. Search and preview tests look for the summary text.
        /// </summary>
        private WorkOrder NewWorkOrder(string type = "Network", string priority = "High")
        {
            return HelpDesk.HelpDeskFactory.GetInstance(Granted).GetWorkOrder(Session, AddWorkOrder("Replace the core switch", type, "Cabling", priority, _technician));
        }

        /// <summary>
        /// A work order under a new policy of the given workflow, reviewed by Alice and Bob.
        /// </summary>
        private RequestForChange ApplyNewPolicy(int approvalWorkflowId)
        {
            // The work order is re-read through GetRequestForChange after ApplyPolicy, so callers
            // get the request for change the service actually created, with one decision per
            // reviewer.
            WorkOrder workOrder = NewWorkOrder();
            Service.ApplyPolicy(Session, workOrder, PersistPolicy("Network changes", "Network", approvalWorkflowId, _alice, _bob));
            return Service.GetRequestForChange(Session, workOrder);
        }

        private Decision DecisionOf(RequestForChange requestForChange, int reviewerId)
        {
            // The request is re-read by id on every call so assertions see the state after the
            // service's latest write, not the copy the test holds. Single throws unless the
            // reviewer has exactly one decision.
            return Service.GetRequestForChange(Session, requestForChange.Id).Decisions.Single(d => d.DecisionReviewer.Id == reviewerId);
        }

        [Fact]
        public void PolicyAdministration_BuildsPersistsUpdatesAndDeletesPolicies()
        {
            // A built, unsaved policy starts enabled, with both notifications on and the
            // all-reviewers workflow.
            ChangeManagementPolicy built = Service.BuildChangeManagementPolicy();
            Assert.True(built.Enabled && built.NotifyReviewersOfActive && built.NotifyTechnicianOfRequestForInformation);
            Assert.Equal(AllReviewersApprove, built.ApprovalWorkflowId);

            ChangeManagementPolicy policy = PersistPolicy("Network changes", "Network", AllReviewersApprove, _alice);
            ChangeManagementPolicy stored = Service.GetChangeManagementPolicy(Session, policy.Id);
            Assert.Equal(("Network changes", "Network", "Alice"), (stored.Name, stored.Type, stored.Reviewers.Single().Name));
            // Reviewer membership is answered from stored policies; Bob is on none yet.
            Assert.True(Service.IsChangeReviewerOnPolicy(Session, new User { Id = _alice }));
            Assert.False(Service.IsChangeReviewerOnPolicy(Session, new User { Id = _bob }));

            stored.Name = "Network outages";
            stored.Enabled = false;
            // The reviewer list is replaced rather than emptied, because persisting a policy with
            // no reviewers throws PolicyReviewersCountError.
            stored.Reviewers.Clear();
            stored.Reviewers.Add(UserDAO.Retrieve(Session, _bob));
            Service.PersistChangeManagementPolicy(Session, stored);
            ChangeManagementPolicy updated = Service.GetChangeManagementPolicy(Session, policy.Id);
            Assert.Equal(("Network outages", false, "Bob"), (updated.Name, updated.Enabled, updated.Reviewers.Single().Name));
            // After the update Alice is on no stored policy, so she stops counting as a reviewer.
            Assert.False(Service.IsChangeReviewerOnPolicy(Session, new User { Id = _alice }));

            ChangeManagementPolicy enabled = PersistPolicy("Hardware changes", "Hardware", FirstReviewerDecides, _alice);
            // Only the enabled Hardware policy is listed; the now-disabled "Network outages"
            // policy is left out.
            Assert.Equal(new[] { enabled.Id }, Service.GetAllChangeManagementPolicies(Session).Select(p => p.Id));
            // The preview is built from the in-memory policy, which is not persisted again.
            // Turning the overdue notification off removes every "overdue" line, while the
            // technician's final-decision notification keeps its default and still shows.
            enabled.NotifyReviewersOfOverdue = false;
            string preview = Service.GetChangeManagementPolicyPreview(enabled);
            Assert.Contains("Type: Hardware", preview);
            Assert.Contains("Reviewers: Alice", preview);
            Assert.Contains("First reviewer decides", preview);
            Assert.Contains("Notify technician of the final decision", preview);
            Assert.DoesNotContain("overdue", preview);

            // Deleting the only policy that lists Bob removes his reviewer status. Alice remains
            // on the Hardware policy.
            Service.DeleteChangeManagementPolicy(Session, updated);
            Assert.Null(Service.GetChangeManagementPolicy(Session, policy.Id));
            Assert.False(Service.IsChangeReviewerOnPolicy(Session, new User { Id = _bob }));
            Assert.Equal(new[] { "All reviewers approve", "First reviewer decides" }, Service.GetAllApprovalWorkflowInfos(Session).Select(w => w.Name));
        }

        [Fact]
        public void PersistChangeManagementPolicy_RefusesAPolicyWithoutReviewersOrCriteria()
        {
            ChangeManagementPolicy policy = Service.BuildChangeManagementPolicy();
            policy.Type = "Network";
            // The type criterion is set so that the missing reviewers are the only thing wrong,
            // and the reviewer-count error is the one raised. Assert.Same compares references, so
            // error codes are shared instances.
            ChangeManagementException noReviewer = Assert.Throws<ChangeManagementException>(() => Service.PersistChangeManagementPolicy(Session, policy));
            Assert.Same(ChangeManagementErrorCode.PolicyReviewersCountError, noReviewer.ErrorCode);

            // With a reviewer present and the only criterion emptied, the policy would apply to
            // every work order, and that is refused with its own code.
            policy.Type = "";
            policy.Reviewers.Add(UserDAO.Retrieve(Session, _alice));
            ChangeManagementException global = Assert.Throws<ChangeManagementException>(() => Service.PersistChangeManagementPolicy(Session, policy));
            Assert.Same(ChangeManagementErrorCode.GlobalPolicyNotAllowedError, global.ErrorCode);
        }

        [Fact]
        public void TryGetPolicy_TakesTheFirstEnabledPolicyWhoseCriteriaAllEqualCaseIgnored()
        {
            // Creation order matters. The disabled Network policy is skipped, Hardware has the
            // wrong type, "NETWORK" matches "Network" with case ignored, and Urgent also matches
            // but was persisted later, so First wins.
            ChangeManagementPolicy disabled = PersistPolicy("Disabled", "Network", AllReviewersApprove, _alice);
            disabled.Enabled = false;
            Service.PersistChangeManagementPolicy(Session, disabled);
            PersistPolicy("Hardware", "Hardware", AllReviewersApprove, _alice);
            ChangeManagementPolicy first = PersistPolicy("First", "NETWORK", AllReviewersApprove, _alice);
            ChangeManagementPolicy urgent = PersistPolicy("Urgent", "Network", AllReviewersApprove, _alice);
            urgent.Priority = "High";
            Service.PersistChangeManagementPolicy(Session, urgent);

            ChangeManagementPolicy matching;
            Assert.True(Service.TryGetPolicy(Session, NewWorkOrder(), out matching));
            Assert.Equal(first.Id, matching.Id);

            // Once First is deleted, Urgent is the only enabled match, since its High priority
            // equals the work order's.
            Service.DeleteChangeManagementPolicy(Session, first);
            // The cast selects the overload that takes the policy-field interface; it must give
            // the same answer as the WorkOrder overload.
            Assert.True(Service.TryGetPolicy(Session, (IWorkOrderPolicyFields)NewWorkOrder(), out matching));
            Assert.Equal(urgent.Id, matching.Id);
            // A Low priority fails Urgent's priority criterion and no other enabled Network policy
            // is left, so the call returns false and sets the out value to null.
            Assert.False(Service.TryGetPolicy(Session, (IWorkOrderPolicyFields)NewWorkOrder(priority: "Low"), out matching));
            Assert.Null(matching);
        }

        [Fact]
        public void HasMatchingPolicies_ChecksAssignmentsOnlyWhenAsked()
        {
            ChangeManagementPolicy policy = PersistPolicy("Network changes", "Network", AllReviewersApprove, _alice);
            // The parent's Facilities type matches no policy. Only its Network child assignment
            // does.
            int parent = AddWorkOrder("Office move", "Facilities", "Move", "Low", _technician);
            AddWorkOrder("Move the switch", "Network", "Cabling", "Low", _technician, parent);
            WorkOrder workOrder = HelpDesk.HelpDeskFactory.GetInstance(Granted).GetWorkOrder(Session, parent);

            ChangeManagementPoliciesByWorkOrder byWorkOrder;
            // Without assignment checking the parent alone has no match. With it, the result maps
            // the matching assignment, not the parent, to its policy.
            Assert.False(Service.HasMatchingPolicies(Session, workOrder, false, out byWorkOrder));
            Assert.True(Service.HasMatchingPolicies(Session, workOrder, true, out byWorkOrder));
            Assert.Equal(policy.Id, byWorkOrder[workOrder.Assignments[0]].Id);

            // Template assignments are unsaved work orders and are matched on their fields alone.
            // "network" in lower case still matches, and only that assignment becomes a key.
            IncidentTemplate template = new IncidentTemplate { Name = "Office move" };
            template.Assignments.Add(new WorkOrder { Type = "Facilities" });
            Assert.False(Service.HasAssignmentsMatchingPolicies(Session, template, out byWorkOrder));
            template.Assignments.Add(new WorkOrder { Type = "network" });
            Assert.True(Service.HasAssignmentsMatchingPolicies(Session, template, out byWorkOrder));
            Assert.Equal(template.Assignments[1], byWorkOrder.Keys.Single());
        }

        [Fact]
        public void ApplyPolicy_PutsTheWorkOrderUnderChangeControlWithAPendingDecisionPerReviewer()
        {
            WorkOrder workOrder = NewWorkOrder();
            RequestForChange requestForChange;
            // Before any policy is applied, lookup by work order returns null, whereas lookup by
            // an unknown request id throws RequestForChangeNotFoundException.
            Assert.False(Service.HasPendingRequestForChange(Session, workOrder.Id));
            Assert.False(Service.IsChangeControlled(Session, workOrder, out requestForChange));
            Assert.Null(Service.GetRequestForChange(Session, workOrder));

            ChangeManagementPolicy policy = PersistPolicy("Network changes", "Network", AllReviewersApprove, _alice, _bob);
            Service.ApplyPolicy(Session, workOrder, policy);

            Assert.True(Service.HasPendingRequestForChange(Session, workOrder.Id));
            // The id, object, and out overloads of IsChangeControlled all agree, and both out
            // forms return the same request.
            Assert.True(Service.IsChangeControlled(Session, workOrder.Id));
            Assert.True(Service.IsChangeControlled(Session, workOrder));
            Assert.True(Service.IsChangeControlled(Session, workOrder.Id, out requestForChange));
            RequestForChange byWorkOrder;
            Assert.True(Service.IsChangeControlled(Session, workOrder, out byWorkOrder));
            Assert.Equal(requestForChange.Id, byWorkOrder.Id);
            Assert.Equal((workOrder.Id, policy.Id), (requestForChange.WorkOrderId, requestForChange.PolicyId));
            // Every new decision starts Pending and flagged as active since the last monitor run.
            // Decisions follow the order the reviewers were given to the policy.
            Assert.All(requestForChange.Decisions, d => Assert.True(d.Status == DecisionStatusType.Pending && d.IsActiveSinceLastMonitor));
            Assert.Equal(new[] { "Alice", "Bob" }, requestForChange.Decisions.Select(d => d.DecisionReviewer.Name));

            // The lookup takes a non-generic list of work order ids. The second work order is not
            // under change control, so exactly one request comes back.
            IList found = Service.FindRequestForChangesByWorkOrderIdList(Session, new ArrayList { workOrder.Id, NewWorkOrder().Id });
            Assert.Equal(requestForChange.Id, ((RequestForChange)found.Cast<RequestForChange>().Single()).Id);

            string preview = Service.GetRequestForChangePreview(Session, requestForChange.Id);
            Assert.Contains("Replace the core switch", preview);
            Assert.Contains("Policy: Network changes", preview);
            Assert.Contains("State: Pending", preview);
            Assert.Contains("Reviewer Bob: Pending", preview);

            RequestForChangeNotFoundException notFound = Assert.Throws<RequestForChangeNotFoundException>(() => Service.GetRequestForChange(Session, 999));
            Assert.Same(ChangeManagementErrorCode.RequestForChangeNotFound, notFound.ErrorCode);
        }

        [Fact]
        public void AllReviewersApprove_DecidesOnTheLastApprovalAndKeepsTheNotes()
        {
            RequestForChange requestForChange = ApplyNewPolicy(AllReviewersApprove);
            // The approval note is stored as "reviewer name: text". One approval is not enough
            // under the all-reviewers workflow, so the request stays undecided.
            Service.ApproveRequestForChange(Session, DecisionOf(requestForChange, _alice).Id, _alice, "Alice", "Fine by me");
            RequestForChange halfway = Service.GetRequestForChange(Session, requestForChange.Id);
            Assert.False(halfway.IsDecided || halfway.IsFinalDecisionSinceLastMonitor);
            Assert.Equal(new[] { "Alice: Fine by me" }, DecisionOf(requestForChange, _alice).Notes);

            // The overload without a note adds no note. The second approval decides the request as
            // approved and raises the final-decision flag.
            Service.ApproveRequestForChange(Session, DecisionOf(requestForChange, _bob).Id, _bob, "Bob");
            RequestForChange decided = Service.GetRequestForChange(Session, requestForChange.Id);
            Assert.True(decided.IsDecided && decided.IsApproved && decided.IsFinalDecisionSinceLastMonitor);
            Assert.All(decided.Decisions, d => Assert.Equal(DecisionStatusType.Approved, d.Status));
            Assert.Empty(DecisionOf(requestForChange, _bob).Notes);
            // A decided request is no longer pending, but the work order stays change controlled.
            // Only cancellation ends that.
            Assert.False(Service.HasPendingRequestForChange(Session, requestForChange.WorkOrderId));
            Assert.True(Service.IsChangeControlled(Session, requestForChange.WorkOrderId));
        }

        [Theory]
        [InlineData(AllReviewersApprove, false)]
        [InlineData(FirstReviewerDecides, true)]
        public void FinalDecision_ClosesTheRemainingDecisionsAsNoResponse(int approvalWorkflowId, bool approve)
        {
            // Both cases need only Alice's action. A single rejection decides an all-reviewers
            // request as rejected, and a single approval decides a first-reviewer request as
            // approved.
            RequestForChange requestForChange = ApplyNewPolicy(approvalWorkflowId);
            int decisionId = DecisionOf(requestForChange, _alice).Id;
            if (approve)
            {
                Service.ApproveRequestForChange(Session, decisionId, _alice, "Alice", "Go ahead");
            }
            else
            {
                Service.RejectRequestForChange(Session, decisionId, _alice, "Alice", "Not this week");
            }

            RequestForChange decided = Service.GetRequestForChange(Session, requestForChange.Id);
            Assert.True(decided.IsDecided && decided.IsFinalDecisionSinceLastMonitor);
            Assert.Equal(approve, decided.IsApproved);
            Assert.Equal(approve ? DecisionStatusType.Approved : DecisionStatusType.Rejected, DecisionOf(requestForChange, _alice).Status);
            // Bob never acted, so the final decision closes his decision as NoResponse and no
            // decision remains active.
            Assert.Equal(DecisionStatusType.NoResponse, DecisionOf(requestForChange, _bob).Status);
            Assert.Empty(decided.ActiveDecisions);
        }

        [Fact]
        public void InformationRequestAndResponse_KeepTheDecisionActiveWithNotesAndFlags()
        {
            RequestForChange requestForChange = ApplyNewPolicy(AllReviewersApprove);
            int decisionId = DecisionOf(requestForChange, _alice).Id;
            // An information request moves the decision to InformationRequested but keeps it
            // active. It still counts among Alice's viewable decisions: 1 here, her only decision.
            Service.RequestInformation(Session, decisionId, _alice, "Alice", "Which switch?");
            Decision requested = Service.GetDecision(Session, decisionId);
            Assert.Equal(DecisionStatusType.InformationRequested, requested.Status);
            Assert.True(requested.IsActive && requested.IsInformationRequestSinceLastMonitor);
            Assert.Equal(requestForChange.Id, requested.RequestForChange.Id);
            Assert.Equal(1, Service.GetViewableDecisionCountForReviewer(Session, _alice));

            // The response returns the decision to Pending and appends the responder's note after
            // the request, keeping the notes in chronological order.
            Service.RespondToInformationRequest(Session, decisionId, "Terry", "The one in room 4");
            Decision responded = Service.GetDecision(Session, decisionId);
            Assert.Equal(DecisionStatusType.Pending, responded.Status);
            Assert.True(responded.IsInformationResponseSinceLastMonitor);
            Assert.Equal(new[] { "Alice: Which switch?", "Terry: The one in room 4" }, responded.Notes);

            DecisionNotFoundException notFound = Assert.Throws<DecisionNotFoundException>(() => Service.GetDecision(Session, 999));
            Assert.Same(ChangeManagementErrorCode.DecisionNotFound, notFound.ErrorCode);
        }

        [Fact]
        public void ReassignAndCancel_HandTheDecisionToTheNewReviewerAndEndChangeControl()
        {
            RequestForChange requestForChange = ApplyNewPolicy(AllReviewersApprove);
            int decisionId = DecisionOf(requestForChange, _alice).Id;
            // Reassignment keeps the decision id but moves it to the technician, so the viewable
            // counts move from Alice (0) to the technician (1).
            Service.ReassignDecisionReviewer(Session, decisionId, UserDAO.Retrieve(Session, _technician));

            Decision reassigned = Service.GetDecision(Session, decisionId);
            Assert.Equal("Terry", reassigned.DecisionReviewer.Name);
            Assert.True(reassigned.IsReviewerAssignedSinceLastMonitor);
            Assert.Equal(1, Service.GetViewableDecisionCountForReviewer(Session, _technician));
            Assert.Equal(0, Service.GetViewableDecisionCountForReviewer(Session, _alice));

            // Cancelling ends both the pending state and change control, and the reassigned
            // decision stops counting for the technician.
            Service.CancelRequestForChange(Session, requestForChange);
            RequestForChange cancelled = Service.GetRequestForChange(Session, requestForChange.Id);
            Assert.True(cancelled.IsCancelled && cancelled.IsCancelledSinceLastMonitor);
            Assert.False(Service.HasPendingRequestForChange(Session, requestForChange.WorkOrderId));
            Assert.False(Service.IsChangeControlled(Session, requestForChange.WorkOrderId));
            Assert.Equal(0, Service.GetViewableDecisionCountForReviewer(Session, _technician));
        }

        [Fact]
        public void Search_FindsRequestsByWorkOrderSummaryOrPolicyName()
        {
            RequestForChange requestForChange = ApplyNewPolicy(AllReviewersApprove);
            // Search runs in two steps. SearchChangeManagement turns the terms into a query
            // result, and GetChangeManagementSearchResults turns that into a DataSet whose first
            // table holds one row per matching request.
            System.Func<string, DataRowCollection> search = terms => Service.GetChangeManagementSearchResults(Session, Service.SearchChangeManagement(Session, terms)).Tables[0].Rows;
            // "core SWITCH" matches the work order summary with case ignored. "network" matches
            // through the policy name, and "printer" matches nothing.
            Assert.Equal(requestForChange.Id, System.Convert.ToInt32(search("core SWITCH").Cast<DataRow>().Single()["RequestForChangeId"]));
            Assert.Single(search("network"));
            Assert.Empty(search("printer"));
        }

        [Fact]
        public void GuardedOperations_AreRefusedToCallersWithoutTheOperation()
        {
            RequestForChange requestForChange = ApplyNewPolicy(AllReviewersApprove);
            // A work order carrying only its id is enough for the by-work-order lookups.
            WorkOrder workOrder = new WorkOrder { Id = requestForChange.WorkOrderId };
            // The guest credential grants no operations, and the viewer grants only
            // ViewRequestForChange.
            ChangeManagement refused = ChangeManagementFactory.GetInstance(new SecurityCredentials("guest"));
            ChangeManagement viewer = ChangeManagementFactory.GetInstance(new SecurityCredentials("viewer", ChangeManagementSecurableOperations.ViewRequestForChange));

            // By-id lookup, by-work-order lookup and preview all refuse the guest with
            // AccessDenied.
            foreach (System.Action refusedCall in new System.Action[] { () => refused.GetRequestForChange(Session, requestForChange.Id),
                () => refused.GetRequestForChange(Session, workOrder), () => refused.GetRequestForChangePreview(Session, requestForChange.Id) })
            {
                Assert.Same(ErrorCode.AccessDenied, Assert.Throws<ChangeManagementException>(refusedCall).ErrorCode);
            }
            // The viewer can preview but not reassign, and the refusal message names the missing
            // operation.
            ChangeManagementException reassign = Assert.Throws<ChangeManagementException>(() => viewer.ReassignDecisionReviewer(Session, requestForChange.Decisions[0].Id, new User { Id = _bob }));
            Assert.Contains("Reassign Reviewer", reassign.Message);
            Assert.NotNull(viewer.GetRequestForChangePreview(Session, requestForChange.Id));
            // IsChangeControlled answers even for the guest, so it is not guarded by an operation.
            Assert.True(refused.IsChangeControlled(Session, workOrder));
        }

        [Fact]
        public void Lifecycle_RunsOnALiveInstance()
        {
            Assert.Equal("ChangeManagement", Service.GetInstanceInformation().ComponentName);
            // The lifecycle hooks run in order on a live instance. After Dispose, Service is
            // replaced by a new factory instance and initialised before it is used again.
            Service.OnReinit(Granted);
            Service.OnRegister();
            Service.OnRelease();
            Service.OnDispose();
            Service.Dispose();
            Service = ChangeManagementFactory.GetInstance(Granted);
            Service.OnInit(Granted);
            Assert.False(Service.IsChangeControlled(Session, 1));
        }
    }
}
