using System;
using System.IO;
using System.Net.Mail;
using System.Text;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.Configuration;
using TrackIt.Core.DataAccess;

namespace TrackIt.Core.SystemNotification
{
    /// <summary>
    /// Builds a message from a template, filling in {WorkOrderId}, {WorkOrderSummary},
    /// {AssignedTechnician}, {RequestForChangeId} and {RequestForChangeStatus}.
    /// </summary>
    public class MessageBuilder
    {
        private readonly Template _template;
        private readonly FromAddress _fromAddress;
        private readonly ToAddressCollection _toAddresses;
        private readonly WorkOrder _workOrder;
        private readonly RequestForChange _requestForChange;

        public MessageBuilder(Template template, FromAddress fromAddress, ToAddressCollection toAddresses, WorkOrder workOrder, RequestForChange requestForChange)
        {
            _template = template;
            _fromAddress = fromAddress;
            _toAddresses = toAddresses;
            _workOrder = workOrder;
            _requestForChange = requestForChange;
        }

        /// <summary>
        /// For decorators, which build through the builder they wrap.
        /// </summary>
        protected MessageBuilder()
        {
        }

        public virtual Message BuildMessage()
        {
            Message message = new Message();
            message.From = _fromAddress;
            message.To = _toAddresses;
            message.Subject = Fill(_template.Subject);
            message.Body = Fill(_template.Body);
            return message;
        }

        private string Fill(string text)
        {
            string status = _requestForChange.IsCancelled ? "Cancelled" : !_requestForChange.IsDecided ? "Pending" : _requestForChange.IsApproved ? "Approved" : "Rejected";
            return text.Replace("{WorkOrderId}", _workOrder.Id.ToString())
                .Replace("{WorkOrderSummary}", _workOrder.Summary)
                .Replace("{AssignedTechnician}", _workOrder.AssignedTechnician == null ? string.Empty : _workOrder.AssignedTechnician.Name)
                .Replace("{RequestForChangeId}", _requestForChange.Id.ToString())
                .Replace("{RequestForChangeStatus}", status);
        }
    }

    /// <summary>
    /// Wraps a builder; BuildMessage builds through it, and a subclass changes the result.
    /// </summary>
    public class MessageDecorator : MessageBuilder
    {
        private readonly MessageBuilder _messageBuilder;

        public MessageDecorator(MessageBuilder messageBuilder)
        {
            _messageBuilder = messageBuilder;
        }

        public override Message BuildMessage()
        {
            return _messageBuilder.BuildMessage();
        }
    }

    /// <summary>
    /// Turns the body into HTML: line breaks become &lt;br&gt;, the whole is wrapped in html and body.
    /// </summary>
    public class HtmlDecorator : MessageDecorator
    {
        public HtmlDecorator(MessageBuilder messageBuilder) : base(messageBuilder)
        {
        }

        public override Message BuildMessage()
        {
            Message message = base.BuildMessage();
            message.Body = "<html><body>" + message.Body.Replace("\r\n", "\n").Replace("\n", "<br>" + Environment.NewLine) + "</body></html>";
            message.IsBodyHtml = true;
            return message;
        }
    }

    /// <summary>
    /// Delivers messages: through SMTP into the mail server's pickup folder, into the message
    /// queue, or to the user's own mail program.
    /// </summary>
    public static class Email
    {
        private static string _pickupDirectory;

        /// <summary>
        /// Where sent messages land as .eml files; by default Mail under the configuration directory.
        /// </summary>
        public static string PickupDirectory
        {
            get { return _pickupDirectory ?? Path.Combine(RampComponentConfiguration.ConfigurationDirectory, "Mail"); }
            set { _pickupDirectory = value; }
        }

        public static void SendMessage(Message message)
        {
            Directory.CreateDirectory(PickupDirectory);
            using (MailMessage mailMessage = new MailMessage())
            using (SmtpClient smtpClient = new SmtpClient())
            {
                mailMessage.From = new MailAddress(message.From.Address, message.From.DisplayName);
                foreach (ToAddress toAddress in message.To)
                {
                    mailMessage.To.Add(new MailAddress(toAddress.Address, toAddress.DisplayName));
                }
                mailMessage.Subject = message.Subject;
                mailMessage.Body = message.Body;
                mailMessage.IsBodyHtml = message.IsBodyHtml;
                mailMessage.BodyEncoding = Encoding.UTF8;
                mailMessage.BodyTransferEncoding = System.Net.Mime.TransferEncoding.EightBit;
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                smtpClient.PickupDirectoryLocation = Path.GetFullPath(PickupDirectory);
                smtpClient.Send(mailMessage);
            }
        }

        /// <summary>
        /// Adds the message to the MessageQueue table, for the mail service to send later.
        /// </summary>
        public static void QueueMessage(DBSession dbSession, Message message)
        {
            dbSession.ExecuteNonQuery("INSERT INTO MessageQueue (ToAddresses, FromAddress, Subject, Body, IsBodyHtml, CreatedDate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                string.Join(", ", message.To.ConvertAll(a => a.Address)), message.From == null ? null : message.From.Address,
                message.Subject, message.Body, message.IsBodyHtml, DateTime.Now);
        }

        /// <summary>
        /// Hands the message to the user's mail program, which supplies the sender.
        /// </summary>
        public static void SendClientSideMapiMailMessage(Message message)
        {
            Directory.CreateDirectory(PickupDirectory);
            ClientMailProgram.Open(message, PickupDirectory);
        }
    }
}
