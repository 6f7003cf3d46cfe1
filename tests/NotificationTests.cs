/*
 * Tests who gets each change-management e-mail, and how. The constructor sets up one request for
 * change with two reviewers, over a work order assigned to a technician. Each test moves that
 * request through the service; Notify then reads it back fresh and runs ChangeManagementNotifier
 * with every policy notification flag set the same way. Results are read from the .eml files in
 * the pickup folder and picked out by subject text. Other tests build and send the manual e-mails
 * and follow the request link through the self-service settings.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.Configuration;
using TrackIt.Core.SystemNotification;
using Xunit;

namespace TrackIt.Business.ChangeManagement.Tests
{
    public class NotificationTests : ComponentTestBase
    {
        private readonly int _alice;
        private readonly int _bob;
        private readonly RequestForChange _requestForChange;

        /// <summary>
        /// Alice and Bob review, under the all-reviewers-approve workflow, a change to a work order
        /// assigned to the technician Terry.
        /// </summary>
        public NotificationTests()
        {
            _alice = AddUser("Alice", "alice@example.test");
            _bob = AddUser("Bob", "bob@example.test");
            int technician = AddUser("Terry", "terry@example.test", true);
            // Type "Network" matches the policy persisted below, which selects on type alone, so
            // applying the policy creates a request.
            int workOrderId = AddWorkOrder("Replace the core switch", "Network", "Cabling", "High", technician);
            Service.ApplyPolicy(Session, HelpDesk.HelpDeskFactory.GetInstance(Granted).GetWorkOrder(Session, workOrderId), PersistPolicy("Network changes", "Network", 1, _alice, _bob));
            // Single fails unless exactly one request exists for the work order.
            _requestForChange = Service.FindRequestForChangesByWorkOrderIdList(Session, new[] { workOrderId }).Cast<RequestForChange>().Single();
        }

        private int DecisionIdOf(int reviewerId)
        {
            // Reads the constructor's snapshot, which is used only for decision ids. Single throws
            // unless the reviewer has exactly one decision.
            return _requestForChange.Decisions.Single(d => d.DecisionReviewer.Id == reviewerId).Id;
        }

        /// <summary>
        /// Notifies on the request as it is stored now, after clearing the pickup folder.
        /// </summary>
        private void Notify(bool enableQueuedMessaging = false, bool isOverdue = false, bool policyNotifies = true)
        {
            // Clearing the folder first means each call's mails are counted on their own.
            foreach (string mail in Directory.Exists(Email.PickupDirectory) ? Directory.GetFiles(Email.PickupDirectory) : new string[0])
            {
                File.Delete(mail);
            }
            // Fetched fresh so that approvals, rejections and cancellations made after
            // construction are seen.
            RequestForChange requestForChange = Service.GetRequestForChange(Session, _requestForChange.Id);
            // Sets the overdue state by hand instead of running the monitor.
            requestForChange.IsOverdueSinceLastMonitor = isOverdue;
            ChangeManagementPolicy policy = Service.GetChangeManagementPolicy(Session, requestForChange.PolicyId);
            // The flags are changed only on this in-memory policy, which is passed straight to the
            // notifier without being persisted here.
            policy.NotifyReviewersOfActive = policy.NotifyReviewersOfCancelled = policy.NotifyReviewersOfFinalDecision = policyNotifies;
            policy.NotifyReviewersOfInformationResponse = policy.NotifyReviewersOfOverdue = policyNotifies;
            policy.NotifyTechnicianOfFinalDecision = policy.NotifyTechnicianOfRequestForInformation = policyNotifies;
            new ChangeManagementNotifier(Session, new FromAddress("helpdesk@example.test", "Help Desk"), enableQueuedMessaging, policy, requestForChange).Notify();
        }

        /// <summary>
        /// The recipients of the mails in the pickup folder whose subject holds the text, as the
        /// sorted names of their addresses: "alice,bob".
        /// </summary>
        private string RecipientsOf(string subject)
        {
            // The multiline pattern matches the first line starting "To:" and captures the word
            // characters just before its first "@", the name part of the address. Sorting makes
            // the result independent of send order. A mail with several addresses on one line
            // yields only the first of them.
            return string.Join(",", Mails().Where(m => m.Contains(subject)).Select(m => Regex.Match(m, @"^To: .*?(\w+)@", RegexOptions.Multiline).Groups[1].Value).OrderBy(t => t));
        }

        [Fact]
        public void Notify_SendsActiveDecisionsToEachReviewerAsHtmlWithTheRequestsLink()
        {
            Notify();
            Assert.Equal("alice,bob", RecipientsOf("awaits your decision"));
            // Any mail will do, since all of them share the sender, the content type and the link
            // built from the default self-service settings.
            string mail = Mails()[0];
            Assert.Contains("From: \"Help Desk\" <helpdesk@example.test>", mail);
            Assert.Contains("text/html", mail);
            Assert.Contains("<A HREF=\"http://localhost/TrackIt/SelfService/Login/?startPath=rfcid/" + _requestForChange.Id + "\"> Click here to view the Request for Change </A>", mail);
        }

        [Fact]
        public void Notify_SendsTheInformationRequestToTheTechnicianAndTheResponseToThatReviewer()
        {
            Service.RequestInformation(Session, DecisionIdOf(_alice), _alice, "Alice", "Which switch?");
            Notify();
            // The request for information goes to the technician only and carries no request link.
            Assert.Equal("terry", RecipientsOf("information requested"));
            Assert.DoesNotContain("startPath", Mails().Single(m => m.Contains("information requested")));

            Service.RespondToInformationRequest(Session, DecisionIdOf(_alice), "Terry", "Room 4");
            Notify();
            // The response goes back only to the reviewer who asked for it.
            Assert.Equal("alice", RecipientsOf("information supplied"));
        }

        [Fact]
        public void Notify_SendsTheFinalDecisionToTheTechnicianAndEveryReviewer()
        {
            Service.RejectRequestForChange(Session, DecisionIdOf(_alice), _alice, "Alice", "Not this week");
            Notify(isOverdue: true);
            // One rejection is enough for a final "Rejected" mail, which goes to the technician
            // and to both reviewers.
            Assert.Equal("alice,bob,terry", RecipientsOf("Request for Change " + _requestForChange.Id + ": Rejected"));
            // The request is flagged overdue, yet nothing is sent for that once the final decision
            // is in.
            Assert.Equal("", RecipientsOf("is overdue"));
        }

        [Fact]
        public void Notify_SendsOverdueToActiveReviewersOnlyAndTheCancellationToEveryReviewer()
        {
            Service.ApproveRequestForChange(Session, DecisionIdOf(_alice), _alice, "Alice");
            Notify(isOverdue: true);
            // The reviewer who approved is left out; only the one still to decide hears that the
            // request is overdue.
            Assert.Equal("bob", RecipientsOf("is overdue"));

            Service.CancelRequestForChange(Session, Service.GetRequestForChange(Session, _requestForChange.Id));
            Notify(isOverdue: true);
            // The cancellation goes to every reviewer, including the one who already approved, and
            // no overdue mail follows it.
            Assert.Equal("alice,bob", RecipientsOf("was cancelled"));
            Assert.Equal("", RecipientsOf("is overdue"));
        }

        [Fact]
        public void Notify_SendsNothingWhileThePolicysFlagsAreOff()
        {
            Service.RequestInformation(Session, DecisionIdOf(_alice), _alice, "Alice", "Which switch?");
            Service.CancelRequestForChange(Session, Service.GetRequestForChange(Session, _requestForChange.Id));
            // An information request, a cancellation and the overdue flag are all pending, yet no
            // mail of any kind is written.
            Notify(isOverdue: true, policyNotifies: false);
            Assert.Empty(Mails());
        }

        [Fact]
        public void Notify_QueuesTheMessagesWhenQueuedMessagingIsOn()
        {
            Notify(enableQueuedMessaging: true);
            // Queued messages stay out of the pickup folder. The MessageQueue rows hold one HTML
            // message per reviewer, in send order by Id.
            Assert.Empty(Mails());
            Assert.Equal(new object[] { "alice@example.test", "bob@example.test" },
                Session.ExecuteDataTable("SELECT ToAddresses FROM MessageQueue WHERE IsBodyHtml = 1 ORDER BY Id").Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
        }

        [Fact]
        public void ManualEmails_GoToTheReviewersStillToDecideWithThePlainLinkAndNoSender()
        {
            Service.ApproveRequestForChange(Session, DecisionIdOf(_alice), _alice, "Alice");
            RequestForChange requestForChange = Service.GetRequestForChange(Session, _requestForChange.Id);
            string link = "http://localhost/TrackIt/SelfService/Login/?startPath=rfcid/" + requestForChange.Id;

            Message reviewers = ChangeManagementNotifier.BuildReviewersManualEmailMessage(Session, requestForChange);
            Assert.Equal(new[] { "bob@example.test" }, reviewers.To.Select(a => a.Address));
            Assert.Null(reviewers.From);
            // No sender and plain text, unlike the automatic mails above.
            Assert.False(reviewers.IsBodyHtml);
            // Carriage returns are removed so the check holds whatever line endings the body uses.
            // The body opens with the link, a blank line and the work order line, and it closes
            // with the link.
            Assert.StartsWith(link + "\n\nWork order " + requestForChange.WorkOrderId + ": Replace the core switch", reviewers.Body.Replace("\r", ""));
            Assert.EndsWith(link + "\n", reviewers.Body.Replace("\r", ""));
            // With no decision, the template builder gives the same body as the reviewers' e-mail;
            // with a decision, as below, it addresses that reviewer alone.
            Assert.Equal(reviewers.Body, Service.BuildManualNotificationMessageFromTemplate(Session, requestForChange, null).Body);

            Decision alice = Service.GetDecision(Session, DecisionIdOf(_alice));
            Assert.Equal(new[] { "alice@example.test" }, ChangeManagementNotifier.BuildReviewerManualEmailMessage(Session, alice).To.Select(a => a.Address));
            Assert.Equal(new[] { "alice@example.test" }, Service.BuildManualNotificationMessageFromTemplate(Session, requestForChange, alice).To.Select(a => a.Address));

            Service.SendReviewersManualEmail(Session, requestForChange.Id);
            // Both sends write into the pickup folder: one mail for the remaining reviewer and one
            // for the named reviewer, neither with a From header.
            Service.SendReviewerManualEmail(Session, alice.Id);
            Assert.Equal("alice,bob", RecipientsOf("Subject: Request for Change " + requestForChange.Id));
            Assert.All(Mails(), m => Assert.DoesNotContain("From:", m));
        }

        [Fact]
        public void DecisionLink_FollowsTheSelfServiceConfiguration()
        {
            ConfigurationSection administration = RampComponentConfiguration.GetComponentConfiguration("TrackIt.Business.Administration");
            administration.GetSubsection("SelfService").SetParameterAttributeValue("web", "serverURL", "http://intranet/TrackIt");
            // The legacy flag changes the link's form from the login start path to a
            // RequestForChange page, with the id as a query value, on the configured server.
            administration.GetSubsection("SelfService").SetParameterAttributeValue("web", "legacyServerURL", "True");
            RampComponentConfiguration.SaveComponentConfiguration("TrackIt.Business.Administration", administration);
            Assert.StartsWith("http://intranet/TrackIt/RequestForChange/?CHANGEREQUESTID=" + _requestForChange.Id + System.Environment.NewLine,
                ChangeManagementNotifier.BuildReviewersManualEmailMessage(Session, _requestForChange).Body);

            // The section still holds the server and legacy settings. Turning off "installed" on
            // its own removes the link, and the body then ends with a sentence in its place.
            administration.GetSubsection("SelfService").SetParameterAttributeValue("web", "installed", "False");
            RampComponentConfiguration.SaveComponentConfiguration("TrackIt.Business.Administration", administration);
            string body = ChangeManagementNotifier.BuildReviewersManualEmailMessage(Session, _requestForChange).Body;
            Assert.StartsWith("Work order", body);
            Assert.EndsWith("The web address of the Request for Change could not be determined." + System.Environment.NewLine, body);
        }
    }
}
