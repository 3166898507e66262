namespace Zalnozo.Logging
{
    /// <summary>
    /// One process of a subscription request; Level is a raw LogLevel value.
    /// </summary>
    public class SubscriptionRequestData
    {
        public int PID { get; set; }
        public int Level { get; set; }
    }
}
