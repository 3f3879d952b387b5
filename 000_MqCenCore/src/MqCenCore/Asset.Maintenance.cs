/*
 * Adds six more fields to the asset's partial DtsFields class, each a DeclaredDtsField pairing a
 * fixed numeric ID with its column name, beside Status, Expiry_Date and Requested_Status in the
 * other part.
 */
using VNDBUtils;

namespace MqCenCore
{
    public partial class Asset
    {
        /// <summary>
        /// The asset fields the service's maintenance steps read and write (IDs 3100-3199).
        /// </summary>
        public static partial class DtsFields
        {
            /// <summary>
            /// The IDs run in order from 3100 to 3105, which leaves the rest of the 3100-3199 range
            /// free.
            /// </summary>
            public static readonly DeclaredDtsField Cost = new DeclaredDtsField(3100, "Cost");
            public static readonly DeclaredDtsField Purchase_Date = new DeclaredDtsField(3101, "Purchase_Date");
            public static readonly DeclaredDtsField Warranty_Months = new DeclaredDtsField(3102, "Warranty_Months");
            public static readonly DeclaredDtsField Warranty_End_Date = new DeclaredDtsField(3103, "Warranty_End_Date");
            public static readonly DeclaredDtsField Useful_Life_Years = new DeclaredDtsField(3104, "Useful_Life_Years");
            public static readonly DeclaredDtsField Current_Value = new DeclaredDtsField(3105, "Current_Value");
        }
    }
}
