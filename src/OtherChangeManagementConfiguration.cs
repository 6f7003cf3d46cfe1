/*
 * Binds the other-configuration base class to the change management component name.
 */
using System.Diagnostics;
using TrackIt.Core.Configuration;

namespace TrackIt.Business.ChangeManagement
{
    [DebuggerNonUserCode]
    public class OtherChangeManagementConfiguration : OtherComponentConfiguration {
        internal OtherChangeManagementConfiguration() : base("TrackIt.Business.ChangeManagement") { }
    }
}
