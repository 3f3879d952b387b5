using System.Collections.Generic;

namespace MqCenCore
{
    /// <summary>
    /// The licensed edition of the install and its options. No licence can be validated here and
    /// none is made, so the edition is never DL and has no options.
    /// </summary>
    public class VIZOREdition
    {
        public enum EditionEnum
        {
            None = 0,
            DL = 1
        }

        public EditionEnum Edition { get; } = EditionEnum.None;
        public List<int> Options { get; } = new List<int>();
    }

    public partial class MqCensusSessionCore
    {
        public VIZOREdition Edition
        {
            get { return new VIZOREdition(); }
        }
    }
}
