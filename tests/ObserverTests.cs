/*
 * Checks that a configured observer sees each service call before and after it, without changing
 * the call's result. RecordingObserver overrides the Pre and Post hooks of
 * AbstractChangeManagementObserver. It logs each hook by the name of its method, found from the
 * calling stack frame, and keeps the arguments of the hooks the test reads. The test saves the
 * observer's type into the deployment, reloads the factory and makes two service calls. It then
 * compares the logged names, order and arguments, and checks the calls' own results.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Search;
using Xunit;

namespace TrackIt.Business.ChangeManagement.Tests
{
    /// <summary>
    /// Records each hook called, by name, with the arguments of the hooks that the tests read. An
    /// out hook hands back an object of its own.
    /// </summary>
    public class RecordingObserver : AbstractChangeManagementObserver
    {
        /// <summary>
        /// Public so the test can read and clear it. Each entry holds the hook's method name and
        /// the arguments passed to Record, which are empty for hooks that record none.
        /// </summary>
        public readonly List<(string Hook, object[] Arguments)> Calls = new List<(string, object[])>();

        /// <summary>
        /// NoInlining keeps Record in its own stack frame, so StackFrame(1) is the hook that called
        /// it and GetMethod().Name is that hook's name, such as PreTryGetPolicy.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Record(params object[] arguments)
        {
            // Overloads share a name, so the log cannot tell them apart; only the recorded
            // arguments can.
            Calls.Add((new StackFrame(1).GetMethod().Name, arguments));
        }

        /// <summary>
        /// An out parameter must be assigned before the hook returns, so this variant hands back a
        /// new T; the new() constraint is what allows that.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Record<T>(out T handedBack, params object[] arguments) where T : new()
        {
            Calls.Add((new StackFrame(1).GetMethod().Name, arguments));
            // The object handed back is fresh and empty. The test later expects TryGetPolicy to
            // still return the persisted policy, not this value.
            handedBack = new T();
        }

        /// <summary>
        /// Only these two and the WorkOrder TryGetPolicy pair record arguments, since only they are
        /// checked.
        /// </summary>
        public override void PreHasPendingRequestForChange(DBSession dbSession, int workOrderId) => Record(dbSession, workOrderId);
        public override void PostHasPendingRequestForChange(DBSession dbSession, int workOrderId) => Record(dbSession, workOrderId);
        /// <summary>
        /// Hooks that the test does not read record just their name.
        /// </summary>
        public override void PreIsChangeControlled(DBSession dbSession, int workOrderId) => Record();
        public override void PostIsChangeControlled(DBSession dbSession, int workOrderId) => Record();
        public override void PreIsChangeControlled(DBSession dbSession, WorkOrder workOrder) => Record();
        public override void PostIsChangeControlled(DBSession dbSession, WorkOrder workOrder) => Record();
        /// <summary>
        /// Out hooks go through the generic Record, which fills the out value.
        /// </summary>
        public override void PreIsChangeControlled(DBSession dbSession, int workOrderId, out RequestForChange requestForChange) => Record(out requestForChange);
        public override void PostIsChangeControlled(DBSession dbSession, int workOrderId, out RequestForChange requestForChange) => Record(out requestForChange);
        public override void PreIsChangeControlled(DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange) => Record(out requestForChange);
        public override void PostIsChangeControlled(DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange) => Record(out requestForChange);
        /// <summary>
        /// The session and the work order are recorded so the test can check that they are the very
        /// objects the service was called with.
        /// </summary>
        public override void PreTryGetPolicy(DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy) => Record(out matchingPolicy, dbSession, workOrder);
        public override void PostTryGetPolicy(DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy) => Record(out matchingPolicy, dbSession, workOrder);
        /// <summary>
        /// The interface overload of TryGetPolicy. The test expects no entries from it when the
        /// WorkOrder overload is called, only one Pre and one Post.
        /// </summary>
        public override void PreTryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy) => Record(out matchingChangeManagementPolicy);
        public override void PostTryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy) => Record(out matchingChangeManagementPolicy);
        public override void PreApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy) => Record();
        public override void PostApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy) => Record();
        /// <summary>
        /// The two ApproveRequestForChange overloads, with and without note text, log under the
        /// same name.
        /// </summary>
        public override void PreApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText) => Record();
        public override void PostApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText) => Record();
        public override void PreApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy) => Record();
        public override void PostApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy) => Record();
        public override void PreGetRequestForChange(DBSession dbSession, WorkOrder workOrder) => Record();
        public override void PostGetRequestForChange(DBSession dbSession, WorkOrder workOrder) => Record();
        public override void PreGetRequestForChange(DBSession dbSession, int requestForChangeId) => Record();
        public override void PostGetRequestForChange(DBSession dbSession, int requestForChangeId) => Record();
        public override void PreRejectRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText) => Record();
        public override void PostRejectRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText) => Record();
        public override void PreRespondToInformationRequest(DBSession dbSession, int decisionId, string noteCreatedBy, string noteText) => Record();
        public override void PostRespondToInformationRequest(DBSession dbSession, int decisionId, string noteCreatedBy, string noteText) => Record();
        public override void PreRequestInformation(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText) => Record();
        public override void PostRequestInformation(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText) => Record();
        public override void PreSendReviewersManualEmail(DBSession dbSession, int requestForChangeId) => Record();
        public override void PostSendReviewersManualEmail(DBSession dbSession, int requestForChangeId) => Record();
        public override void PreSendReviewerManualEmail(DBSession dbSession, int decisionId) => Record();
        public override void PostSendReviewerManualEmail(DBSession dbSession, int decisionId) => Record();
        public override void PreReassignDecisionReviewer(DBSession dbSession, int decisionId, User user) => Record();
        public override void PostReassignDecisionReviewer(DBSession dbSession, int decisionId, User user) => Record();
        public override void PreCancelRequestForChange(DBSession dbSession, RequestForChange requestForChange) => Record();
        public override void PostCancelRequestForChange(DBSession dbSession, RequestForChange requestForChange) => Record();
        public override void PreIsChangeReviewerOnPolicy(DBSession dbSession, User user) => Record();
        public override void PostIsChangeReviewerOnPolicy(DBSession dbSession, User user) => Record();
        /// <summary>
        /// Both policy-matching pairs hand back a ChangeManagementPoliciesByWorkOrder, which must
        /// have a parameterless constructor to meet Record's new() constraint.
        /// </summary>
        public override void PreHasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate) => Record(out changeManagementPoliciesByAssignmentTemplate);
        public override void PostHasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate) => Record(out changeManagementPoliciesByAssignmentTemplate);
        public override void PreHasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, bool checkAssignments, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder) => Record(out changeManagementPoliciesByWorkOrder);
        public override void PostHasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, bool checkAssignments, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder) => Record(out changeManagementPoliciesByWorkOrder);
        /// <summary>
        /// BuildChangeManagementPolicy takes no arguments, so its hooks have nothing to record.
        /// </summary>
        public override void PreBuildChangeManagementPolicy() => Record();
        public override void PostBuildChangeManagementPolicy() => Record();
        public override void PrePersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy) => Record();
        public override void PostPersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy) => Record();
        public override void PreDeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy) => Record();
        public override void PostDeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy) => Record();
        public override void PreGetDecision(DBSession dbSession, int decisionId) => Record();
        public override void PostGetDecision(DBSession dbSession, int decisionId) => Record();
        public override void PreSearchChangeManagement(DBSession session, string searchTerms) => Record();
        public override void PostSearchChangeManagement(DBSession session, string searchTerms) => Record();
        public override void PreGetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler) => Record();
        public override void PostGetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler) => Record();
        public override void PreBuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, Decision decision) => Record();
        public override void PostBuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, Decision decision) => Record();
        public override void PreGetRequestForChangePreview(DBSession dbSession, int id) => Record();
        public override void PostGetRequestForChangePreview(DBSession dbSession, int id) => Record();
        /// <summary>
        /// Unlike the hooks around it, this pair receives no session, only the policy.
        /// </summary>
        public override void PreGetChangeManagementPolicyPreview(ChangeManagementPolicy policy) => Record();
        public override void PostGetChangeManagementPolicyPreview(ChangeManagementPolicy policy) => Record();
        public override void PreGetAllChangeManagementPolicies(DBSession session) => Record();
        public override void PostGetAllChangeManagementPolicies(DBSession session) => Record();
        public override void PreGetAllApprovalWorkflowInfos(DBSession session) => Record();
        public override void PostGetAllApprovalWorkflowInfos(DBSession session) => Record();
        public override void PreGetChangeManagementPolicy(DBSession session, object id) => Record();
        public override void PostGetChangeManagementPolicy(DBSession session, object id) => Record();
        /// <summary>
        /// The ids come as a non-generic IList; an int array qualifies, since arrays implement that
        /// interface.
        /// </summary>
        public override void PreFindRequestForChangesByWorkOrderIdList(DBSession session, IList ids) => Record();
        public override void PostFindRequestForChangesByWorkOrderIdList(DBSession session, IList ids) => Record();
        public override void PreGetViewableDecisionCountForReviewer(DBSession session, int userId) => Record();
        public override void PostGetViewableDecisionCountForReviewer(DBSession session, int userId) => Record();
    }

    public class ObserverTests : ComponentTestBase
    {
        [Fact]
        public void ConfiguredObserver_SeesEachCallBeforeAndAfterWithoutChangingItsResult()
        {
            // The default implementation class stays. The observer is named by its
            // assembly-qualified name so the factory can find it in the test assembly.
            SaveDeployment("TrackIt.Business.ChangeManagement.ChangeManagementService, TrackIt.Business.ChangeManagement", typeof(RecordingObserver).AssemblyQualifiedName);
            // Reset after saving so that GetInstance reads the new observer class instead of the
            // set-up done by the base constructor.
            ResetFactory();
            ChangeManagement service = ChangeManagementFactory.GetInstance(Granted);
            RecordingObserver observer = Assert.IsType<RecordingObserver>(service.Observer);
            // A second GetInstance hands back the same observer instance, so the factory keeps one
            // observer across calls.
            Assert.Same(observer, ChangeManagementFactory.GetInstance(Granted).Observer);

            int reviewer = AddUser("Alice", "alice@example.test");
            ChangeManagementPolicy policy = PersistPolicy("Network changes", "Network", 1, reviewer);
            // Built in memory with only its id and type. The type matches the policy, which
            // selects on type alone.
            WorkOrder workOrder = new WorkOrder { Id = AddWorkOrder("Replace the core switch", "Network", "Cabling", "High"), Type = "Network" };
            service.ApplyPolicy(Session, workOrder, policy);
            // Set-up calls, including ApplyPolicy on the observed service, may have logged
            // entries; clearing the log leaves only the calls below.
            observer.Calls.Clear();

            Assert.True(service.HasPendingRequestForChange(Session, workOrder.Id));
            ChangeManagementPolicy matchingPolicy;
            // The hooks hand back new, empty policies through their out parameters, yet the
            // service's result is the persisted policy.
            Assert.True(service.TryGetPolicy(Session, workOrder, out matchingPolicy));
            Assert.Equal(policy.Id, matchingPolicy.Id);

            // Each call yields Pre then Post, in call order, and nothing else: whatever these
            // calls do inside logs no further hooks.
            Assert.Equal(new[] { "PreHasPendingRequestForChange", "PostHasPendingRequestForChange", "PreTryGetPolicy", "PostTryGetPolicy" }, observer.Calls.ConvertAll(c => c.Hook));
            // The session and the boxed id compare equal element by element; the first two entries
            // are the HasPendingRequestForChange pair.
            Assert.All(observer.Calls.GetRange(0, 2), c => Assert.Equal(new object[] { Session, workOrder.Id }, c.Arguments));
            // The work order logged is the same object that was passed in, which shows that the
            // observer receives the caller's arguments.
            Assert.All(observer.Calls.GetRange(2, 2), c => Assert.Equal(new object[] { Session, workOrder }, c.Arguments));
        }
    }
}
