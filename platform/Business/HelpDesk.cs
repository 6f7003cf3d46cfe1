using System;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.BOM.Rules;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.SystemNotification;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Business.HelpDesk
{
    /// <summary>
    /// The help desk component, as far as other components read work orders from it.
    /// </summary>
    public class HelpDesk : IDisposable
    {
        internal HelpDesk()
        {
        }

        /// <summary>
        /// The work order with its assignments and assigned technician.
        /// </summary>
        public WorkOrder GetWorkOrder(DBSession dbSession, int workOrderId)
        {
            return WorkOrderDAO.Retrieve(dbSession, workOrderId);
        }

        public void Dispose()
        {
        }
    }

    public static class HelpDeskFactory
    {
        public static HelpDesk GetInstance(SecurityCredentials credentials)
        {
            return new HelpDesk();
        }
    }

    /// <summary>
    /// Base of the notifiers that e-mail help-desk users about a work order under a policy.
    /// </summary>
    public abstract class HelpDeskNotifier
    {
        private readonly bool _enableQueuedMessaging;
        private WorkOrder _workOrder;

        protected HelpDeskNotifier(DBSession dbSession, FromAddress fromAddress, bool enableQueuedMessaging, Context context, Policy policy)
        {
            DBSession = dbSession;
            FromAddress = fromAddress;
            Policy = policy;
            _enableQueuedMessaging = enableQueuedMessaging;
        }

        public DBSession DBSession { get; private set; }
        public FromAddress FromAddress { get; private set; }
        public Policy Policy { get; private set; }

        /// <summary>
        /// The work order, from GetWorkOrder on first read.
        /// </summary>
        public WorkOrder WorkOrder
        {
            get
            {
                if (_workOrder == null)
                {
                    _workOrder = GetWorkOrder();
                }
                return _workOrder;
            }
        }

        public abstract void Notify();

        protected abstract WorkOrder GetWorkOrder();

        protected abstract Message GetEmailMessage(Template template, ToAddress toAddress, RecipientType recipientType);

        /// <summary>
        /// Suppresses the technician who is the session's own user.
        /// </summary>
        protected virtual bool ShouldSuppressTechnicianNotification(string displayName)
        {
            return DBSession.Credentials != null && string.Equals(DBSession.Credentials.UserName, displayName, StringComparison.OrdinalIgnoreCase);
        }

        protected static Template GetTemplate(DBSession dbSession, string templateName, RecipientType recipientType)
        {
            return TemplateDAO.Retrieve(dbSession, templateName, recipientType);
        }

        protected static MessageBuilder GetPlainTextEmailMessageBuilder(DBSession dbSession, WorkOrder workOrder, RequestForChange requestForChange, FromAddress fromAddress, Template template, ToAddress toAddress, RecipientType recipientType)
        {
            return GetPlainTextEmailMessageBuilder(dbSession, workOrder, requestForChange, fromAddress, template, ToAddressCollection.ConvertToCollection(toAddress), recipientType);
        }

        protected static MessageBuilder GetPlainTextEmailMessageBuilder(DBSession dbSession, WorkOrder workOrder, RequestForChange requestForChange, FromAddress fromAddress, Template template, ToAddressCollection toAddresses, RecipientType recipientType)
        {
            return new MessageBuilder(template, fromAddress, toAddresses, workOrder, requestForChange);
        }

        /// <summary>
        /// Builds the message and sends it, or queues it when queued messaging is on.
        /// </summary>
        protected void NotifyViaEmail(Template template, ToAddress toAddress, RecipientType recipientType)
        {
            Message message = GetEmailMessage(template, toAddress, recipientType);
            if (_enableQueuedMessaging)
            {
                Email.QueueMessage(DBSession, message);
            }
            else
            {
                Email.SendMessage(message);
            }
        }

        /// <summary>
        /// Notifies a technician who is known, has an e-mail address and is not suppressed; logs
        /// why otherwise.
        /// </summary>
        protected void TryNotifyTechnician(Technician technician, Template template)
        {
            ToAddress toAddress;
            if (technician == null)
            {
                Log.Warn("No technician to notify for work order " + WorkOrder.Id + ".");
            }
            else if (!technician.TryGetEmailAddress(out toAddress))
            {
                Log.Warn("Technician " + technician.Id + " has no e-mail address and will not be notified.");
            }
            else if (ShouldSuppressTechnicianNotification(technician.Name))
            {
                Log.Debug("Notification of technician " + technician.Id + " suppressed.");
            }
            else
            {
                NotifyViaEmail(template, toAddress, RecipientType.Standard);
            }
        }
    }
}
