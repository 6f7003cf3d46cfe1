// Stand-in for the user's own mail program, which the product reaches through Simple MAPI on the
// user's desktop. There is no desktop mail program here: this stand-in writes the message it is
// handed as a .eml file into the given folder, as the mail program would put it in its outbox.
// It has no From header: the mail program supplies the sender.
using System;
using System.IO;
using System.Text;
using TrackIt.Core.BOM.Notification;

namespace TrackIt.Core.SystemNotification
{
    internal static class ClientMailProgram
    {
        public static void Open(Message message, string folder)
        {
            StringBuilder eml = new StringBuilder();
            eml.Append("To: ").Append(string.Join(", ", message.To.ConvertAll(a => a.Address))).Append("\r\n");
            eml.Append("Subject: ").Append(message.Subject).Append("\r\n");
            eml.Append("Content-Type: ").Append(message.IsBodyHtml ? "text/html" : "text/plain").Append("; charset=utf-8\r\n\r\n");
            eml.Append(message.Body);
            File.WriteAllText(Path.Combine(folder, Guid.NewGuid() + ".eml"), eml.ToString(), new UTF8Encoding(false));
        }
    }
}
