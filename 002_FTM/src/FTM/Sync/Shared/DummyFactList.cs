/*
 * Keeps a map from each registered Ftm fact id to its Amt id. Add registers an id with an empty
 * Amt id. SetAtmId and FillAtmIds only update ids that are already registered, so Add has to run
 * first. AddRange merges another list into this one.
 */
using System.Collections.Generic;
using System.Linq;

namespace FTM.Sync.Shared
{
    /// <summary>
    /// Dummy fact list to keep Amt ids of facts with their Ftm ids
    /// </summary>
    public class DummyFactList
    {
        public int Count
        {
            get
            {
                return _factsFtmID_AmtID.Count;
            }
        }

        public Dictionary<string, string> FactMapping
        {
            get
            {
                // Returns a fresh copy, so changes the caller makes to it never reach this list.
                return _factsFtmID_AmtID.ToDictionary(x => x.Key, y => y.Value);
            }
        }

        public void Add(string factId)
        {
            if (_factsFtmID_AmtID.ContainsKey(factId))
                return;

            _factsFtmID_AmtID.Add(factId, string.Empty);
        }

        public void SetAtmId(string factId, string factAmtId)
        {
            if (_factsFtmID_AmtID.ContainsKey(factId))
                _factsFtmID_AmtID[factId] = factAmtId;
        }

        public string GetAmtIdByFtmId(string factId)
        {
            // Gives an empty string both for an unknown id and for a registered id whose Amt id
            // was never set.
            if (_factsFtmID_AmtID.TryGetValue(factId, out string factAmtId))
                return factAmtId;

            return string.Empty;
        }

        public void AddRange(DummyFactList list)
        {
            foreach (var f in list._factsFtmID_AmtID)
            {
                // An id present in both lists keeps this list's Amt id, even when that Amt id is
                // empty.
                if (!_factsFtmID_AmtID.ContainsKey(f.Key))
                {
                    _factsFtmID_AmtID.Add(f.Key, f.Value);
                }
            }
        }

        public void FillAtmIds(Dictionary<string, string> factMap)
        {
            foreach (var f in factMap.Keys)
            {
                if (_factsFtmID_AmtID.ContainsKey(f))
                    _factsFtmID_AmtID[f] = factMap[f];
            }
        }

        private readonly Dictionary<string, string> _factsFtmID_AmtID = new Dictionary<string, string>();
    }
}
