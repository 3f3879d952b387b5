namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        /// <summary>
        /// Opens a project by ID; the flag is kept for the callers' form and changes nothing here.
        /// </summary>
        public VNProject OpenProject(int id, bool flag)
        {
            return Projects.Get(id);
        }
    }
}
