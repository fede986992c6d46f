/*
 * An Identity plus a Guid; equality still compares only AmtId.
 */
using System;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    public class Hint : Identity
    {
        public Guid FtmGuid { get; set; }
    }
}
