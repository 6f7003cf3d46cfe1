using System.Diagnostics;

namespace TrackIt.Business.ChangeManagement
{
    /// <summary>
    /// The in-process service that ChangeManagementFactory loads: the interceptor over the secure
    /// delegator that does the work.
    /// </summary>
    [DebuggerNonUserCode]
    public class ChangeManagementService : ChangeManagementInterceptor
    {
        public ChangeManagementService()
        {
            SecureDelegator = new ChangeManagementSecureDelegator();
        }
    }
}
