using System;
using System.Collections.Generic;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM.Rules;

namespace TrackIt.Core.BOM.ChangeManagement
{
    /// <summary>
    /// Puts a work order under change control when each of its non-empty criteria equals the
    /// work order's field; its reviewers then decide under its approval workflow.
    /// </summary>
    public class ChangeManagementPolicy : Policy
    {
        private readonly List<User> _reviewers = new List<User>();

        public bool Enabled { get; set; }
        public string Type { get; set; }
        public string Category { get; set; }
        public string Priority { get; set; }
        public int ApprovalWorkflowId { get; set; }

        public List<User> Reviewers
        {
            get { return _reviewers; }
        }

        public bool NotifyReviewersOfActive { get; set; }
        public bool NotifyReviewersOfCancelled { get; set; }
        public bool NotifyReviewersOfFinalDecision { get; set; }
        public bool NotifyReviewersOfInformationResponse { get; set; }
        public bool NotifyReviewersOfOverdue { get; set; }
        public bool NotifyTechnicianOfFinalDecision { get; set; }
        public bool NotifyTechnicianOfRequestForInformation { get; set; }
    }

    public class ChangeManagementPolicyCollection : List<ChangeManagementPolicy>
    {
    }

    /// <summary>
    /// Each work order or assignment with the policy that it matches.
    /// </summary>
    public class ChangeManagementPoliciesByWorkOrder : Dictionary<WorkOrder, ChangeManagementPolicy>
    {
    }

    public class ApprovalWorkflowInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class ApprovalWorkflowInfoCollection : List<ApprovalWorkflowInfo>
    {
    }

    /// <summary>
    /// Pending and InformationRequested decisions are active; the others are decided.
    /// NoResponse closes a decision without the reviewer's answer.
    /// </summary>
    public enum DecisionStatusType
    {
        Pending,
        InformationRequested,
        Approved,
        Rejected,
        NoResponse,
    }

    public class Decision
    {
        private readonly List<string> _notes = new List<string>();

        public int Id { get; set; }
        public RequestForChange RequestForChange { get; set; }
        public User DecisionReviewer { get; set; }
        public DecisionStatusType Status { get; set; }

        public bool IsActive
        {
            get { return Status == DecisionStatusType.Pending || Status == DecisionStatusType.InformationRequested; }
        }

        /// <summary>
        /// Each note as "author: text", oldest first.
        /// </summary>
        public List<string> Notes
        {
            get { return _notes; }
        }

        public bool IsActiveSinceLastMonitor { get; set; }
        public bool IsInformationRequestSinceLastMonitor { get; set; }
        public bool IsInformationResponseSinceLastMonitor { get; set; }
        public bool IsReviewerAssignedSinceLastMonitor { get; set; }
    }

    public class DecisionCollection : List<Decision>
    {
    }

    /// <summary>
    /// A work order's request for change under a policy, with one decision per reviewer.
    /// </summary>
    public class RequestForChange
    {
        private readonly DecisionCollection _decisions = new DecisionCollection();

        public int Id { get; set; }
        public int WorkOrderId { get; set; }
        public int PolicyId { get; set; }
        public DateTime CreatedDate { get; set; }
        public bool IsDecided { get; set; }
        public bool IsApproved { get; set; }
        public bool IsCancelled { get; set; }

        public DecisionCollection Decisions
        {
            get { return _decisions; }
        }

        public DecisionCollection ActiveDecisions
        {
            get { return Select(true); }
        }

        public DecisionCollection DecidedDecisions
        {
            get { return Select(false); }
        }

        public bool IsOverdueSinceLastMonitor { get; set; }
        public bool IsCancelledSinceLastMonitor { get; set; }
        public bool IsFinalDecisionSinceLastMonitor { get; set; }

        private DecisionCollection Select(bool active)
        {
            DecisionCollection decisions = new DecisionCollection();
            decisions.AddRange(_decisions.FindAll(d => d.IsActive == active));
            return decisions;
        }
    }
}
