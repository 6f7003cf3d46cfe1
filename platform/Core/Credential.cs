using System;
using TrackIt.Core.Security;

namespace TrackIt.Core.Credential
{
    /// <summary>
    /// The signed-in user and the operations granted to that user. Sign-in is the host's: the
    /// caller builds the credentials of its signed-in user.
    /// </summary>
    public class SecurityCredentials
    {
        private readonly SecurableOperation[] _granted;

        public SecurityCredentials(string userName, params SecurableOperation[] granted)
        {
            UserName = userName;
            _granted = granted ?? new SecurableOperation[0];
        }

        public string UserName { get; private set; }

        public bool IsGranted(SecurableOperation operation)
        {
            return Array.IndexOf(_granted, operation) >= 0;
        }
    }
}
