namespace SOLRIMEX.ServiceLayer
{
    /// <summary>
    /// Settings that the dispatcher reads once, when it is constructed.
    /// </summary>
    public class ServiceSettings
    {
        /// <summary>
        /// If set to true, will return an empty cell
        /// instead of 0
        /// </summary>
        public bool ZeroAsBlank { get; set; }

        /// <summary>
        /// If set to  0, the service will not do any polling
        /// (and no caching of incoming data).
        /// A value higher than that will However! 
        /// Be the number of seconds between polls.
        /// </summary>
        public int PollInterval { get; set; }

        /// <summary>
        /// The arguments are assigned without checks, so a negative poll interval is treated the
        /// same as 0 by the dispatcher.
        /// </summary>
        public ServiceSettings(bool zeroAsBlank, int pollInterval)
        {
            PollInterval = pollInterval;
            ZeroAsBlank = zeroAsBlank;
        }
    }
}
