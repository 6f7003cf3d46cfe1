/*
 * Holds the address, template and message types that notification e-mails are built from. A
 * template is chosen by name and recipient type, and a message joins one sender, a list of
 * recipients, a subject and a body. A single recipient is wrapped into a list, so one builder
 * serves both cases.
 */
using System.Collections.Generic;

namespace TrackIt.Core.BOM.Notification
{
    public enum RecipientType
    {
        Standard,
        HelpDeskResource,
    }

    public class FromAddress
    {
        public FromAddress(string address, string displayName)
        {
            Address = address;
            DisplayName = displayName;
        }

        public string Address { get; private set; }
        public string DisplayName { get; private set; }
    }

    public class ToAddress
    {
        public ToAddress(string address, string displayName)
        {
            Address = address;
            DisplayName = displayName;
        }

        public string Address { get; private set; }
        public string DisplayName { get; private set; }
    }

    public class ToAddressCollection : List<ToAddress>
    {
        /// <summary>
        /// A collection holding the address; empty for null.
        /// </summary>
        public static ToAddressCollection ConvertToCollection(ToAddress toAddress)
        {
            ToAddressCollection collection = new ToAddressCollection();
            // A null address yields an empty collection instead of one holding null, so a
            // recipient list built here has no null entry.
            if (toAddress != null)
            {
                collection.Add(toAddress);
            }
            return collection;
        }
    }

    /// <summary>
    /// A notification e-mail template, by name and recipient type.
    /// </summary>
    public class Template
    {
        public string Name { get; set; }
        public RecipientType RecipientType { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    public class Message
    {
        public ToAddressCollection To { get; set; }
        public FromAddress From { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// False unless set, so messages are plain text by default.
        /// </summary>
        public bool IsBodyHtml { get; set; }
    }
}
