CREATE TABLE IF NOT EXISTS Users (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL,
    EmailAddress TEXT,
    IsTechnician INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS WorkOrder (
    Id INTEGER PRIMARY KEY,
    ParentId INTEGER REFERENCES WorkOrder (Id),
    Summary TEXT,
    Type TEXT,
    Category TEXT,
    Priority TEXT,
    AssignedTechnicianId INTEGER REFERENCES Users (Id)
);
CREATE TABLE IF NOT EXISTS ApprovalWorkflow (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS ChangeManagementPolicy (
    Id INTEGER PRIMARY KEY,
    Name TEXT,
    Enabled INTEGER NOT NULL,
    Type TEXT,
    Category TEXT,
    Priority TEXT,
    ApprovalWorkflowId INTEGER NOT NULL REFERENCES ApprovalWorkflow (Id),
    NotifyReviewersOfActive INTEGER NOT NULL,
    NotifyReviewersOfCancelled INTEGER NOT NULL,
    NotifyReviewersOfFinalDecision INTEGER NOT NULL,
    NotifyReviewersOfInformationResponse INTEGER NOT NULL,
    NotifyReviewersOfOverdue INTEGER NOT NULL,
    NotifyTechnicianOfFinalDecision INTEGER NOT NULL,
    NotifyTechnicianOfRequestForInformation INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS PolicyReviewer (
    PolicyId INTEGER NOT NULL,
    UserId INTEGER NOT NULL,
    PRIMARY KEY (PolicyId, UserId)
);
CREATE TABLE IF NOT EXISTS RequestForChange (
    Id INTEGER PRIMARY KEY,
    WorkOrderId INTEGER NOT NULL,
    PolicyId INTEGER NOT NULL,
    CreatedDate TEXT NOT NULL,
    IsDecided INTEGER NOT NULL DEFAULT 0,
    IsApproved INTEGER NOT NULL DEFAULT 0,
    IsCancelled INTEGER NOT NULL DEFAULT 0,
    IsOverdueSinceLastMonitor INTEGER NOT NULL DEFAULT 0,
    IsCancelledSinceLastMonitor INTEGER NOT NULL DEFAULT 0,
    IsFinalDecisionSinceLastMonitor INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Decision (
    Id INTEGER PRIMARY KEY,
    RequestForChangeId INTEGER NOT NULL REFERENCES RequestForChange (Id),
    ReviewerId INTEGER NOT NULL,
    Status TEXT NOT NULL,
    DecidedByUserId INTEGER,
    IsActiveSinceLastMonitor INTEGER NOT NULL DEFAULT 0,
    IsInformationRequestSinceLastMonitor INTEGER NOT NULL DEFAULT 0,
    IsInformationResponseSinceLastMonitor INTEGER NOT NULL DEFAULT 0,
    IsReviewerAssignedSinceLastMonitor INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS DecisionNote (
    Id INTEGER PRIMARY KEY,
    DecisionId INTEGER NOT NULL REFERENCES Decision (Id),
    CreatedBy TEXT,
    NoteText TEXT,
    CreatedDate TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS Template (
    Name TEXT NOT NULL,
    RecipientType TEXT NOT NULL,
    Subject TEXT NOT NULL,
    Body TEXT NOT NULL,
    PRIMARY KEY (Name, RecipientType)
);
CREATE TABLE IF NOT EXISTS MessageQueue (
    Id INTEGER PRIMARY KEY,
    ToAddresses TEXT NOT NULL,
    FromAddress TEXT,
    Subject TEXT,
    Body TEXT,
    IsBodyHtml INTEGER NOT NULL,
    CreatedDate TEXT NOT NULL
);

INSERT OR IGNORE INTO ApprovalWorkflow (Id, Name) VALUES
    (1, 'All reviewers approve'),
    (2, 'First reviewer decides');

-- Placeholders: {WorkOrderId} {WorkOrderSummary} {AssignedTechnician} {RequestForChangeId} {RequestForChangeStatus}
INSERT OR IGNORE INTO Template (Name, RecipientType, Subject, Body) VALUES
    ('ActiveDecision', 'HelpDeskResource', 'Request for Change {RequestForChangeId} awaits your decision',
     'Work order {WorkOrderId}: {WorkOrderSummary}
Assigned technician: {AssignedTechnician}
Please approve or reject Request for Change {RequestForChangeId}.'),
    ('InformationResponse', 'HelpDeskResource', 'Request for Change {RequestForChangeId}: information supplied',
     'Work order {WorkOrderId}: {WorkOrderSummary}
The information you requested has been supplied. Please review Request for Change {RequestForChangeId}.'),
    ('CancelledRequestForChange', 'HelpDeskResource', 'Request for Change {RequestForChangeId} was cancelled',
     'Work order {WorkOrderId}: {WorkOrderSummary}
Request for Change {RequestForChangeId} was cancelled. No decision is needed.'),
    ('FinalDecision', 'HelpDeskResource', 'Request for Change {RequestForChangeId}: {RequestForChangeStatus}',
     'Work order {WorkOrderId}: {WorkOrderSummary}
The final decision on Request for Change {RequestForChangeId} is: {RequestForChangeStatus}.'),
    ('FinalDecision', 'Standard', 'Request for Change {RequestForChangeId}: {RequestForChangeStatus}',
     'Work order {WorkOrderId}: {WorkOrderSummary}
{AssignedTechnician}, the final decision on the Request for Change of your work order is: {RequestForChangeStatus}.'),
    ('InformationRequest', 'Standard', 'Request for Change {RequestForChangeId}: information requested',
     'Work order {WorkOrderId}: {WorkOrderSummary}
{AssignedTechnician}, a reviewer needs more information to decide Request for Change {RequestForChangeId}.'),
    ('OverdueRequestForChange', 'HelpDeskResource', 'Request for Change {RequestForChangeId} is overdue',
     'Work order {WorkOrderId}: {WorkOrderSummary}
Request for Change {RequestForChangeId} still awaits your decision.'),
    ('ManualRequestForChange', 'HelpDeskResource', 'Request for Change {RequestForChangeId}',
     'Work order {WorkOrderId}: {WorkOrderSummary}
Assigned technician: {AssignedTechnician}
Status: {RequestForChangeStatus}');
