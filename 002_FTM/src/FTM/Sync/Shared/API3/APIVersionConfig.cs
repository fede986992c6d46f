using System;

namespace FTM.Sync.Shared.API3
{
    public class APIVersionConfig
    {
        public enum API
        {
            API2 = 0,
            API3 = 1
        }
        /// <summary>
        /// Fixed at API3. There is no setter, so API2 is never returned. Every creator switches on
        /// this value, so changing it swaps all readers, writers and data holders at once.
        /// </summary>
        public static API Version
        {
            get
            {
                return API.API3;
            }
        }
    }
}
