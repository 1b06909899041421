namespace MapView.Utils
{
    /// <summary>
    /// Parse server address and keys. ServerUrl ends with "/", the REST paths are added to it.
    /// </summary>
    public class ParseBackEndServerParams
    {
        public string ServerUrl { get; private set; }
        public string ApplicationId { get; private set; }
        public string MasterKey { get; private set; }
        public string RestKey { get; private set; }

        /// <summary>
        /// Values are stored as given; nothing here checks the trailing "/" on serverUrl or rejects
        /// empty or null keys.
        /// </summary>
        public ParseBackEndServerParams(string serverUrl, string applicationId, string masterKey, string restKey)
        {
            ServerUrl = serverUrl;
            ApplicationId = applicationId;
            MasterKey = masterKey;
            RestKey = restKey;
        }
    }
}
