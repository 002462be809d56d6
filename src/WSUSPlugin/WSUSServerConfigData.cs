namespace WSUSManager
{
    public class WSUSServerConfigData
    {
        public static WSUSServerConfigData Instance { get; } = new WSUSServerConfigData();

        // The WSUS server the cleanup connects to, by default this machine.
        public string IP { get; set; } = "localhost";

        /// <summary>
        /// Port 80 matches the server the example and tests register.
        /// </summary>
        public int Port { get; set; } = 80;

        // WSUS management is on.
        public bool Enabled { get; set; }
    }
}
