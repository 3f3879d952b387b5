/*
 * Extends the configuration item's partial DtsFields class with seven fields of mail integration
 * records. Each is a DeclaredDtsField binding a fixed ID to its column name, like the general
 * configuration fields in the other part.
 */
using VNDBUtils;

namespace MqCenCore
{
    public partial class ConfigurationItem
    {
        /// <summary>
        /// The fields of mail integration records (IDs 1300-1399).
        /// </summary>
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField EMailAddress = new DeclaredDtsField(1300, "EMailAddress");
            public static readonly DeclaredDtsField Mailbox = new DeclaredDtsField(1301, "Mailbox");
            public static readonly DeclaredDtsField Project = new DeclaredDtsField(1302, "Project");
            public static readonly DeclaredDtsField LastProcessedEmailUID = new DeclaredDtsField(1303, "LastProcessedEmailUID");
            public static readonly DeclaredDtsField TimeStamp = new DeclaredDtsField(1304, "TimeStamp");
            public static readonly DeclaredDtsField Failed_Email_UIDs = new DeclaredDtsField(1305, "Failed_Email_UIDs");
            /// <summary>
            /// The IDs declared here run in order from 1300 to 1306, inside the range the summary
            /// gives.
            /// </summary>
            public static readonly DeclaredDtsField ConfigurationItemID = new DeclaredDtsField(1306, "ConfigurationItemID");
        }
    }
}
