/*
 * Runs one change-management scenario against a fresh database in a new temporary folder. It adds
 * users and a work order with plain SQL, saves a two-reviewer policy, then matches and applies a
 * policy. It approves every decision, prints the preview, re-reads the request and notifies. Last,
 * it prints the Subject and To headers of each pickup-folder message, oldest write first.
 */
using System;
using System.IO;
using System.Linq;
using TrackIt.Business.ChangeManagement;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.Configuration;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.SystemNotification;

// A work order goes under change control, both reviewers approve it, and the notifier tells them
// and the technician. Everything lands in a new temporary folder: the database, and the e-mails
// in its Mail pickup folder.
string folder = Path.Combine(Path.GetTempPath(), "trackit-example-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(folder);
// Set before any configuration is read, so saved component files resolve under the temporary
// folder; files that are absent still fall back to the defaults beside the program.
RampComponentConfiguration.ConfigurationDirectory = folder;

SecurityCredentials credentials = new SecurityCredentials("admin", ChangeManagementSecurableOperations.ViewRequestForChange);
using DBSession session = new DBSession(Path.Combine(folder, "trackit.db"), credentials);

// The help desk's users and work order.
int AddUser(string name, string emailAddress, bool isTechnician) =>
    (int)(long)session.ExecuteScalar("INSERT INTO Users (Name, EmailAddress, IsTechnician) VALUES (@p0, @p1, @p2); SELECT last_insert_rowid();", name, emailAddress, isTechnician);
// Each insert returns the new row id; the double cast unboxes the returned long first, since
// unboxing straight to int would throw.
int alice = AddUser("Alice", "alice@example.test", false);
int bob = AddUser("Bob", "bob@example.test", false);
int terry = AddUser("Terry", "terry@example.test", true);
int workOrderId = (int)(long)session.ExecuteScalar("INSERT INTO WorkOrder (Summary, Type, Category, Priority, AssignedTechnicianId) VALUES (@p0, @p1, @p2, @p3, @p4); SELECT last_insert_rowid();",
    "Replace the core switch", "Network", "Cabling", "High", terry);

using ChangeManagement changeManagement = ChangeManagementFactory.GetInstance(credentials);

ChangeManagementPolicy policy = changeManagement.BuildChangeManagementPolicy();
policy.Name = "Network changes";
policy.Type = "Network";
policy.Reviewers.Add(UserDAO.Retrieve(session, alice));
policy.Reviewers.Add(UserDAO.Retrieve(session, bob));
changeManagement.PersistChangeManagementPolicy(session, policy);

// Built in memory with the inserted id; the policy sets Type as its only criterion, so this
// "Network" work order meets its one non-empty criterion.
WorkOrder workOrder = new WorkOrder { Id = workOrderId, Type = "Network", Category = "Cabling", Priority = "High" };
changeManagement.TryGetPolicy(session, workOrder, out ChangeManagementPolicy matchingPolicy);
changeManagement.ApplyPolicy(session, workOrder, matchingPolicy);

RequestForChange requestForChange = changeManagement.GetRequestForChange(session, workOrder);
foreach (Decision decision in requestForChange.Decisions)
{
    changeManagement.ApproveRequestForChange(session, decision.Id, decision.DecisionReviewer.Id, decision.DecisionReviewer.Name, "Approved.");
}

Console.WriteLine(changeManagement.GetRequestForChangePreview(session, requestForChange.Id));

// Read again by id so the notifier sees the decisions as stored after the approvals, not the copy
// fetched before them.
requestForChange = changeManagement.GetRequestForChange(session, requestForChange.Id);
new ChangeManagementNotifier(session, new FromAddress("helpdesk@example.test", "Help Desk"), false, matchingPolicy, requestForChange).Notify();

foreach (string mail in Directory.GetFiles(Email.PickupDirectory, "*.eml").OrderBy(File.GetLastWriteTimeUtc))
{
    // A message's headers end at its first empty line, so TakeWhile stops before the body; First
    // throws when a file lacks a Subject or To header.
    string[] headers = File.ReadLines(mail).TakeWhile(line => line.Length > 0).ToArray();
    Console.WriteLine(headers.First(h => h.StartsWith("Subject: ")) + "  |  " + headers.First(h => h.StartsWith("To: ")));
}
