using TrackIt.Core.BOM.Notification;
using TrackIt.Utility.Common;

namespace TrackIt.Core.BOM.Administration
{
    /// <summary>
    /// A user of the help desk.
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string EmailAddress { get; set; }

        /// <summary>
        /// False, with a null address, when the user has no e-mail address.
        /// </summary>
        public bool TryGetEmailAddress(out ToAddress toAddress)
        {
            toAddress = EmailAddress.IsEmptyOrNullString() ? null : new ToAddress(EmailAddress, Name);
            return toAddress != null;
        }
    }

    public class Technician : User
    {
    }
}
