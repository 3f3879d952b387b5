using VNDBUtils;

namespace MqCenCore
{
    public partial class UserAccount
    {
        /// <summary>
        /// The fields the action engine writes (IDs 2200-2299). [Status] 3 is terminated, as a job's [Employment_Status].
        /// </summary>
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(2200, "Status");
        }

        /// <summary>
        /// Ends the account: its status becomes 3.
        /// </summary>
        public bool Terminate()
        {
            FieldValueCollection values = new FieldValueCollection(DtsRecord.Project);
            values.Add(DtsFields.Status, 3, "");
            return DtsRecord.Update(values);
        }
    }
}
