using System;
using System.Collections.Generic;
using System.Linq;

namespace FTM.Sync.Shared
{
    /// <summary>
    /// Maps local fact IDs to online fact IDs. An added fact with no online ID yet holds an empty
    /// string.
    /// </summary>
    public class DummyFactList
    {
        readonly Dictionary<string, string> _factsFtmID_AmtID = new Dictionary<string, string>();

        public int Count => _factsFtmID_AmtID.Count;

        /// <summary>
        /// Returns a copy, so callers can change it without touching this list.
        /// </summary>
        public Dictionary<string,string> FactMapping => _factsFtmID_AmtID.ToDictionary( x=> x.Key, y=> y.Value);

        public void Add(string factId)
        {
            // Duplicate adds are ignored, so an online ID that was already set is kept.
            if (_factsFtmID_AmtID.ContainsKey(factId)) return;

            _factsFtmID_AmtID.Add(factId, String.Empty);
        }

        /// <summary>
        /// Only updates facts already added. Unknown fact IDs are dropped, not added.
        /// </summary>
        public void SetAtmId(string factId, string factAmtId)
        {
            if (_factsFtmID_AmtID.ContainsKey(factId))
            {
                _factsFtmID_AmtID[factId] = factAmtId;
            }
        }

        public string GetAmtIdByFtmId(string factId)
        {
            // An unknown ID gives an empty string, the same as an added fact with no online ID
            // yet.
            if (_factsFtmID_AmtID.TryGetValue(factId, out var result)) return result;

            return String.Empty;
        }

        public void AddRange(DummyFactList list)
        {
            foreach (var keyValue in list._factsFtmID_AmtID)
            {
                // On a key clash the entry already here wins over the one in the other list.
                if (!_factsFtmID_AmtID.ContainsKey(keyValue.Key))
                {
                    _factsFtmID_AmtID.Add(keyValue.Key, keyValue.Value);
                }
            }
        }

        public void FillAtmIds(Dictionary<string, string> factMap)
        {
            foreach (var factId in factMap.Keys)
            {
                // Only keys already in this list are filled. Extra keys in the map are ignored.
                if (_factsFtmID_AmtID.ContainsKey(factId))
                {
                    _factsFtmID_AmtID[factId] = factMap[factId];
                }
            }
        }
    }
}
