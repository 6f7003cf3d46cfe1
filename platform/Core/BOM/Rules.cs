namespace TrackIt.Core.BOM.Rules
{
    /// <summary>
    /// Base of the rules policies.
    /// </summary>
    public class Policy
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public enum Context
    {
        NoContext,
    }
}
