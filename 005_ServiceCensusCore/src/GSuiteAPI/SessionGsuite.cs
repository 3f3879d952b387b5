using System.Collections.Generic;

namespace GSuiteAPI
{
    /// <summary>
    /// The Google tokens kept for the running process (the session list of GSuiteDataStore).
    /// </summary>
    public static class SessionGsuite
    {
        public static List<Item> Credentials { get; set; } = new List<Item>();
    }

    /// <summary>
    /// One stored value: the key Google's library gives and the value as JSON.
    /// </summary>
    public class Item
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
