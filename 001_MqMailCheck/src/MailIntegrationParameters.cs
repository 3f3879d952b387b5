using System;

namespace MqMailCheck
{
    /// <summary>
    /// The settings of one mail pass or query.
    /// </summary>
    public class MailIntegrationParameters
    {
        /// <summary>
        /// The most messages taken from one mailbox in one pass.
        /// </summary>
        public int BundleSize { get; set; } = 50;

        public bool UseTidyDLL { get; set; }

        /// <summary>
        /// When set, only the integration with this e-mail address runs.
        /// </summary>
        public string OnlyProcessMailbox { get; set; }

        /// <summary>
        /// When set, the pass starts at the first message of this time instead of after the stored UID.
        /// </summary>
        public DateTime TimestampFirstEmailToProcess { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Leaves messages unread on the server and marks none as failed.
        /// </summary>
        public bool Debug { get; set; }
    }
}
