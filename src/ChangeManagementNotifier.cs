/*
 * Sends change-management email notifications for one request for change, reusing the help desk
 * notifier for templates, recipients and delivery. Notify first walks every decision on the
 * request and sends active, information-response and information-request mail. It then sends the
 * request-level overdue, cancelled and final-decision mail. Each send needs both a
 * ChangeManagementPolicy flag and a "since last monitor" flag on the decision or the request.
 * Reviewers are reached through each decision reviewer's email address, while the technician is
 * looked up lazily from the work order's assigned technician name. Static methods build a separate
 * manual reviewer email, which skips the HTML decorator and goes to the client-side mail call.
 */
using System;
using System.Collections.Generic;
using TrackIt.Business.Administration;
using TrackIt.Business.HelpDesk;
using TrackIt.Core.BOM;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.Rules;
using TrackIt.Core.DataAccess;
using TrackIt.Core.SystemNotification;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;
using TrackIt.Core.Configuration;

namespace TrackIt.Business.ChangeManagement
{
    /// <summary>
    /// Notifier for change management.
    /// </summary>
    public class ChangeManagementNotifier : HelpDeskNotifier
    {
        #region Fields

        /// <summary>
        /// The request for change whose decisions drive every notification; the constructor sets it
        /// once after a null check, and nothing here reassigns it.
        /// </summary>
        RequestForChange _requestForChange;

        /// <summary>
        /// The technician to notify.
        /// 
        /// Exposed for the test fixtures.
        /// </summary>
        protected Technician _technician;

        #endregion //Fields

        #region Properties

        /// <summary>
        /// Gets the change management policy.
        /// </summary>
        /// <value>The change management policy.</value>
        public ChangeManagementPolicy ChangeManagementPolicy
        {
            get
            {
                // The constructor passes a ChangeManagementPolicy to the base, so this cast
                // depends on Policy returning that object; any other type would throw
                // InvalidCastException.
                return (ChangeManagementPolicy)Policy;
            }
        }

        /// <summary>
        /// Gets the request for change.
        /// </summary>
        /// <value>The request for change.</value>
        public RequestForChange RequestForChange
        {
            get
            {
                return _requestForChange;
            }
        }

        /// <summary>
        /// Gets the technician to notify
        /// 
        /// Exposed as a property for the test fixtures.
        /// </summary>
        /// <value>the technician to notify</value>
        protected Technician Technician
        {
            get
            {
                // A technician that is found is cached in _technician, but a skipped or failed
                // lookup leaves it null, so the next access tries the lookup again.
                if(_technician == null)
                {
                    // The name is used only when all three checks pass: a missing work order, a
                    // missing assigned technician or an empty name skips the lookup, and the
                    // property returns null.
                    bool safeToAccessAssignedTechnician = ((WorkOrder != null)                                            &&
                                                           (WorkOrder.AssignedTechnician != null)                         &&
                                                           (WorkOrder.AssignedTechnician.Name.IsNotEmptyOrNullString()));

                    if(safeToAccessAssignedTechnician == true)
                    {
                        // The administration object is created for this one lookup and disposed by
                        // the using block once the try and catch have finished.
                        using(Administration.Administration administration = AdministrationFactory.GetInstance(DBSession.Credentials))
                        {
                            try
                            {
                                _technician = administration.GetTechnicianByName(DBSession, WorkOrder.AssignedTechnician.Name);
                            }
                            catch(Exception e)
                            {
                                // Lookup failures are logged, not rethrown, so the notification
                                // pass keeps going and the caller receives null.
                                Log.Warn(e);
                                Log.Warn("Failed to find the technician. Technician will not be notified.");
                                Log.Warn("Technician ID: " + WorkOrder.AssignedTechnician.Id); 
                            }
                        }
                    }
                }

                return _technician;
            }
        }

        #endregion //Properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the TrackIt.Business.ChangeManagement.ChangeManagementNotifier class.
        /// </summary>
        /// <param name="dbSession">The database session to use.</param>
        /// <param name="fromAddress">Notification "From" address to use for email messages.</param>
        /// <param name="enableQueuedMessaging">True to enable the use of queued messaging for notifications.</param>
        /// <param name="policy">Rules policy configuration used to control notification behavior.</param>
        /// <param name="requestForChange">Request for change.</param>
        public ChangeManagementNotifier(DBSession dbSession, FromAddress fromAddress, bool enableQueuedMessaging, ChangeManagementPolicy policy, RequestForChange requestForChange)
            : base(dbSession, fromAddress, enableQueuedMessaging, Context.NoContext, policy)
        {
            // These checks run only after the base constructor has already received the policy,
            // because the base call executes first.
            ValueUtility.AssertNotNullObject("policy", policy);
            ValueUtility.AssertNotNullObject("requestForChange", requestForChange);
            _requestForChange = requestForChange;
        }

        #endregion //Constructors

        /// <summary>
        /// Builds the reviewer manual email and sends it.
        /// </summary>
        /// <param name="dbSession">The database session to use.</param>
        /// <param name="decision">Requested for change decision.</param>
        public static void SendReviewerManualEmail(DBSession dbSession, Decision decision)
        {
            // Builds and sends in one step through Email.SendClientSideMapiMailMessage rather than
            // NotifyViaEmail, so it needs no notifier instance and reads no policy flags.
            Message message = BuildReviewerManualEmailMessage(dbSession, decision);
            Email.SendClientSideMapiMailMessage(message);
        }

        /// <summary>
        /// Builds the reviewer manual email.
        /// </summary>
        /// <param name="dbSession">The database session to use.</param>
        /// <param name="decision">Requested for change decision.</param>
        /// <returns>Message to send.</returns>
        public static Message BuildReviewerManualEmailMessage(DBSession dbSession, Decision decision)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("requestForChange", decision);

            ToAddress toAddress = null;
            // If there is no reviewer, or the reviewer's address can't be found, toAddress stays
            // null, and that null is what ConvertToCollection receives.
            if (decision.DecisionReviewer != null)
            {
                decision.DecisionReviewer.TryGetEmailAddress(out toAddress);
            }

            // Both public builders end in the private overload below, which loads the template and
            // the work order for the request for change.
            return BuildReviewerManualEmailMessage(dbSession, decision.RequestForChange, ToAddressCollection.ConvertToCollection(toAddress));
        }

        /// <summary>
        /// Builds the Reviewers manual email and sends it.
        /// </summary>
        /// <param name="dbSession">The database session to use.</param>
        /// <param name="requestForChange">Requested for change.</param>
        public static void SendReviewersManualEmail(DBSession dbSession, RequestForChange requestForChange)
        {
            Message message = BuildReviewersManualEmailMessage(dbSession, requestForChange);
            Email.SendClientSideMapiMailMessage(message);
        }

        /// <summary>
        /// Builds the reviewers manual email.
        /// </summary>
        /// <param name="dbSession">The database session to use.</param>
        /// <param name="requestForChange">Requested for change.</param>
        /// <returns>Message to send.</returns>
        public static Message BuildReviewersManualEmailMessage(DBSession dbSession, RequestForChange requestForChange)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("requestForChange", requestForChange);

            ToAddressCollection toAddresses = new ToAddressCollection();
            // Only active decisions are read, and a reviewer who holds several of them gets one
            // address entry per decision.
            foreach (Decision decision in requestForChange.ActiveDecisions)
            {
                User decisionReviewer = decision.DecisionReviewer;
                // Decisions with status NoResponse are left out, and every other decision with a
                // resolvable address is added; for example, three active decisions, one of them
                // NoResponse, give at most two addresses.
                if (decision.Status != DecisionStatusType.NoResponse)
                {
                    ToAddress toAddress = null;
                    if (decisionReviewer.TryGetEmailAddress(out toAddress))
                    {
                        toAddresses.Add(toAddress);
                    }
                }
            }

            // If no address was found, the collection is empty, but the message is still built.
            return BuildReviewerManualEmailMessage(dbSession, requestForChange, toAddresses);
        }

        /// <summary>
        /// Sends reviewer notifications.
        /// </summary>
        public override void Notify()
        {
            //Decision notifications
            SendAllDecisionNotifications();

            //RequestForChange notifications
            SendRequestForChangeNotifications();
        }

        /// <summary>
        /// Loads the work order named by the request's WorkOrderId through a help desk instance
        /// that is disposed right after the call; nothing is cached here, so each call queries
        /// again.
        /// </summary>
        protected override WorkOrder GetWorkOrder()
        {
            WorkOrder returnValue;
            using (HelpDesk.HelpDesk helpDesk = HelpDeskFactory.GetInstance(DBSession.Credentials))
            {
                returnValue = helpDesk.GetWorkOrder(DBSession, RequestForChange.WorkOrderId);
            }
            return returnValue;
        }

        /// <summary>
        /// Plain-text content is built first. HelpDeskResource recipients also get the decision
        /// link as an HTML anchor. HtmlDecorator is applied last, so it wraps the whole builder
        /// chain, including the link. Other recipient types skip the link but still pass through
        /// HtmlDecorator.
        /// </summary>
        protected override Message GetEmailMessage(Template template, ToAddress toAddress, RecipientType recipientType)
        {
            MessageBuilder messageBuilder = GetPlainTextEmailMessageBuilder(DBSession, WorkOrder, RequestForChange, FromAddress, template, toAddress, recipientType);

            //Append Make a decision URL to the email for minimal overhead with self service
            if (recipientType == RecipientType.HelpDeskResource)
            {
                messageBuilder = new DecisionLinkDecorator(messageBuilder, true, _requestForChange);
            }

            messageBuilder = new HtmlDecorator(messageBuilder);
            return messageBuilder.BuildMessage();
        }

        protected override bool ShouldSuppressTechnicianNotification(string displayName)
        {
            // Always false, so this notifier never suppresses a technician notification because of
            // the display name.
            return false;
        }

        /// <summary>
        /// Both manual builders share this code. It always uses the manual request-for-change
        /// template for HelpDeskResource, with a null from address. The decision link is added as a
        /// plain URL because the anchor is disabled, and no HtmlDecorator is applied.
        /// </summary>
        private static Message BuildReviewerManualEmailMessage(DBSession dbSession, RequestForChange requestForChange, ToAddressCollection toAddresses)
        {
            Template template = GetTemplate(dbSession, ChangeManagementConstants.ManualRequestForChangeTemplateName, RecipientType.HelpDeskResource);

            WorkOrder workOrder;
            // The help desk instance is disposed as soon as the work order is read.
            using (HelpDesk.HelpDesk helpDesk = HelpDeskFactory.GetInstance(dbSession.Credentials))
            {
                workOrder = helpDesk.GetWorkOrder(dbSession, requestForChange.WorkOrderId);
            }

            MessageBuilder messageBuilder = GetPlainTextEmailMessageBuilder(dbSession, workOrder, requestForChange, null, template, toAddresses, RecipientType.HelpDeskResource);

            //Append Make a decision URL to the email for minimal overhead with self service
            messageBuilder = new DecisionLinkDecorator(messageBuilder, false, requestForChange);
            
            return messageBuilder.BuildMessage();
        }

        #region Private Methods

        /// <summary>
        /// The checks run in a fixed order: overdue, cancelled, reviewer final decision, then
        /// technician final decision. They are independent, except that overdue is skipped once the
        /// request is decided or cancelled, so a request cancelled this cycle sends cancelled mail
        /// but no overdue mail.
        /// </summary>
        private void SendRequestForChangeNotifications()
        {
            //Handle Overdue
            if (ShouldNotifyReviewersOfOverdue())
            {
                Log.Debug("Attempting to notify reviewers of overdue.");
                NotifyReviewersOfOverdue();
            }

            //Handle Cancelled
            if (ShouldNotifyReviewersOfCancelled())
            {
                Log.Debug("Attempting to notify reviewers of cancelled.");
                NotifyReviewersOfCancelled();
            }

            //Handle FinalDecision
            if (ShouldNotifyReviewersOfFinalDecision())
            {
                Log.Debug("Attempting to notify reviewers of final decision.");
                NotifyReviewersOfFinalDecision();
            }

            //Handle Technician Final Decision
            if (ShouldNotifyTechnicianOfFinalDecision())
            {
                Log.Debug("Attempting to notify technician of final decision.");
                NotifyTechnicianOfFinalDecision();
            }
        }

        /// <summary>
        /// Covers every decision on the request, not just the active ones, and checks each decision
        /// on its own.
        /// </summary>
        private void SendAllDecisionNotifications()
        {
            foreach (Decision decision in _requestForChange.Decisions)
            {
                SendDecisionNotifications(decision);
            }
        }

        /// <summary>
        /// The three checks are independent, so one decision can trigger all three messages in a
        /// single pass.
        /// </summary>
        private void SendDecisionNotifications(Decision decision)
        {
            if (ShouldNotifyReviewerOfActive(decision))
            {
                Log.Debug("Attempting to notify reviewers of active decisions.");
                NotifyReviewerOfActive(decision);
            }

            if (ShouldNotifyReviewerOfInformationResponse(decision))
            {
                Log.Debug("Attempting to notify reviewers of information response.");
                NotifyReviewerOfInformationResponse(decision);
            }

            if (ShouldNotifyTechnicianOfInformationRequest(decision))
            {
                Log.Debug("Attempting to notify technician of information request.");
                // No decision is passed on, so two decisions with information requests in the same
                // pass call TryNotifyTechnician twice with the same template.
                NotifyTechnicianOfInformationRequest();
            }
        }

        private bool ShouldNotifyTechnicianOfFinalDecision()
        {
            // Uses the same IsFinalDecisionSinceLastMonitor trigger as the reviewer notice but a
            // separate policy flag, so either notice can be enabled without the other.
            return (ChangeManagementPolicy.NotifyTechnicianOfFinalDecision && _requestForChange.IsFinalDecisionSinceLastMonitor);
        }

        private void NotifyTechnicianOfFinalDecision()
        {
            Template template = GetTemplate(DBSession, ChangeManagementConstants.FinalDecisionTemplateName, RecipientType.Standard);
            TryNotifyTechnician(Technician, template);
        }

        private bool ShouldNotifyTechnicianOfInformationRequest(Decision decision)
        {
            return ((ChangeManagementPolicy.NotifyTechnicianOfRequestForInformation) && 
                    (decision.IsInformationRequestSinceLastMonitor));
        }

        private void NotifyTechnicianOfInformationRequest()
        {
            Template template = GetTemplate(DBSession, ChangeManagementConstants.InformationRequestTemplateName, RecipientType.Standard);
            TryNotifyTechnician(Technician, template);
        }

        private bool ShouldNotifyReviewerOfActive(Decision decision)
        {
            // A newly assigned reviewer is notified only while the decision is still active; a
            // reviewer assigned to an inactive decision gets nothing through this path.
            bool hasReviewerChanged = (decision.IsReviewerAssignedSinceLastMonitor && decision.IsActive);
            // Examples: policy on and the decision became active this cycle, notify; policy on,
            // not newly active, but reviewer reassigned on an active decision, notify; policy off,
            // no mail in any case.
            return ((ChangeManagementPolicy.NotifyReviewersOfActive == true) &&
                    ((decision.IsActiveSinceLastMonitor == true) || (hasReviewerChanged == true)));
        }

        private void NotifyReviewerOfActive(Decision decision)
        {
            Template template = GetTemplate(DBSession, ChangeManagementConstants.ActiveDecisionTemplateName, RecipientType.HelpDeskResource);
            NotifyReviewer(decision, template);
        }

        private bool ShouldNotifyReviewersOfCancelled()
        {
            return (ChangeManagementPolicy.NotifyReviewersOfCancelled && _requestForChange.IsCancelledSinceLastMonitor);
        }

        private void NotifyReviewersOfCancelled()
        {
            // Cancellation notices go to the reviewers of both active and already decided
            // decisions.
            ICollection<DecisionCollection> decisionCollections = new List<DecisionCollection>();
            decisionCollections.Add(_requestForChange.ActiveDecisions);
            decisionCollections.Add(_requestForChange.DecidedDecisions);

            Template template = GetTemplate(DBSession, ChangeManagementConstants.CancelledRequestForChangeTemplateName, RecipientType.HelpDeskResource);
            NotifyReviewers(decisionCollections, template);
        }

        private bool ShouldNotifyReviewersOfFinalDecision()
        {
            return (ChangeManagementPolicy.NotifyReviewersOfFinalDecision && _requestForChange.IsFinalDecisionSinceLastMonitor);
        }

        private void NotifyReviewersOfFinalDecision()
        {
            // As with cancellation, reviewers who have already decided are told of the final
            // decision too.
            ICollection<DecisionCollection> decisionCollections = new List<DecisionCollection>();
            decisionCollections.Add(_requestForChange.ActiveDecisions);
            decisionCollections.Add(_requestForChange.DecidedDecisions);

            Template template = GetTemplate(DBSession, ChangeManagementConstants.FinalDecisionTemplateName, RecipientType.HelpDeskResource);
            NotifyReviewers(decisionCollections, template);
        }

        private bool ShouldNotifyReviewerOfInformationResponse(Decision decision)
        {
            return ((ChangeManagementPolicy.NotifyReviewersOfInformationResponse) &&
                    (decision.IsInformationResponseSinceLastMonitor));
        }

        private void NotifyReviewerOfInformationResponse(Decision decision)
        {
            Template template = GetTemplate(DBSession, ChangeManagementConstants.InformationResponseTemplateName, RecipientType.HelpDeskResource);
            NotifyReviewer(decision, template);
        }

        private bool ShouldNotifyReviewersOfOverdue()
        {
            // All four conditions must hold: the policy flag, overdue since last monitor, not
            // decided and not cancelled.
            return ((ChangeManagementPolicy.NotifyReviewersOfOverdue) &&
                    (_requestForChange.IsOverdueSinceLastMonitor) &&
                    (!_requestForChange.IsDecided) &&
                    (!_requestForChange.IsCancelled));
        }

        private void NotifyReviewersOfOverdue()
        {
            // Only active decisions are included, so reviewers who have already decided get no
            // overdue reminder.
            ICollection<DecisionCollection> decisionCollections = new List<DecisionCollection>();
            decisionCollections.Add(_requestForChange.ActiveDecisions);

            Template template = GetTemplate(DBSession, ChangeManagementConstants.OverdueRequestForChangeTemplateName, RecipientType.HelpDeskResource);
            NotifyReviewers(decisionCollections, template);
        }

        /// <summary>
        /// Sends one message per decision, in collection order, so a reviewer who holds several
        /// decisions, or decisions in both collections, gets one message for each.
        /// </summary>
        private void NotifyReviewers(ICollection<DecisionCollection> decisionCollections, Template template)
        {
            foreach (DecisionCollection decisions in decisionCollections)
            {
                foreach (Decision decision in decisions)
                {
                    NotifyReviewer(decision, template);
                }
            }
        }

        private void NotifyReviewer(Decision decision, Template template)
        {
            ToAddress toAddress;
            // A reviewer without a resolvable address is skipped with warnings instead of an
            // exception, so the remaining reviewers are still notified.
            if (decision.DecisionReviewer.TryGetEmailAddress(out toAddress))
            {
                NotifyViaEmail(template, toAddress, RecipientType.HelpDeskResource);
            }
            else
            {
                Log.Warn("Attempt to send notification to reviewer failed because an email address could not be determined for the reviewer.");
                Log.Warn("WorkOrder ID: " + WorkOrder.Id);
                Log.Warn("Reviewer ID: " + decision.DecisionReviewer.Id);
            }
        }

        #endregion //Private Methods
    }
}
