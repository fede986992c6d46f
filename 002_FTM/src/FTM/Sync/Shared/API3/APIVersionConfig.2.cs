namespace FTM.Sync.Shared.API3
{
    public class APIVersionConfig
    {
        public enum API { API2,API3}
        /// <summary>
        /// Every creator switches on this value, so changing it swaps all readers, writers and data
        /// holders at once.
        /// </summary>
        public static API Version => API.API3;
    }
}
