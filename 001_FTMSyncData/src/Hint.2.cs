using System;

namespace FTM.Sync.Data
{
    public class Hint : Identity
    {
        public Guid FtmGuid { get; set; }
    }
}
