namespace TrackIt.Business.ChangeManagement
{
    /// <summary>
    /// With default numbering, Immediate is 0, Queued is 1 and Unknown is 2.
    /// </summary>
    public enum NotificationType
    {
        Immediate,
        Queued,
        Unknown,
    }
}
