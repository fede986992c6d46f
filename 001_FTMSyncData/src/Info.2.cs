namespace FTM.Sync.Data
{
    public class Info
    {
        public string FtmVersion { get; set; }
        public string OS { get; set; }
        public string OSVersion { get; set; }
        public string LastSyncEndUtc { get; set; }
        public string LastSyncEndLocal { get; set; }
        public string CurrentSyncStartUtc { get; set; }
        public string CurrentSyncStartLocal { get; set; }
        public string CurrentFtmProcessStartTime { get; set; }
        public string CurrentFtmProcessTotalTime { get; set; }
    }
}
