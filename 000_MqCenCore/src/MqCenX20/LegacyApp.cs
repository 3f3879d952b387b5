namespace MqCenX20
{
    /// <summary>
    /// The legacy app's session object. There is no COM here: it is a plain .NET object.
    /// </summary>
    public interface IMqCenApp
    {
        string ServerLocation { get; }
        string SessionFile { get; }
        string UserName { get; }
    }

    public class CMqCenApp : IMqCenApp
    {
        public string ServerLocation { get; set; }
        public string SessionFile { get; set; }
        public string UserName { get; set; }
    }

    public class CMqProject
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string DataStoreFile { get; set; }
    }
}

namespace MqDBTools404
{
    /// <summary>
    /// The legacy app's datastore object: a plain .NET object naming the datastore file.
    /// </summary>
    public class CMqDataStore
    {
        public string FileName { get; private set; }

        public CMqDataStore(string fileName)
        {
            FileName = fileName;
        }
    }
}
