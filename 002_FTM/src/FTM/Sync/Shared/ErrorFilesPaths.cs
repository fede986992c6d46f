/*
 * Holds sync log paths and additional file paths and enumerates them as one sequence, sync log
 * paths first. Both are kept by reference and concatenated lazily, so each enumeration reflects
 * their current contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FTM.Sync.Shared
{
    public sealed class ErrorFilesPaths : IEnumerable<string>
    {
        public ErrorFilesPaths(IEnumerable<string> syncLogPaths, IEnumerable<string> additionalFilesPaths)
        {
            // Both arguments are required; an empty sequence is accepted, but null throws.
            this.SyncLogPaths = syncLogPaths ?? throw new ArgumentNullException(nameof(syncLogPaths));
            this.AdditionalFilesPaths = additionalFilesPaths ?? throw new ArgumentNullException(nameof(additionalFilesPaths));
        }

        public IEnumerable<string> SyncLogPaths { get; }

        public IEnumerable<string> AdditionalFilesPaths { get; }
        #region Implementation of IEnumerable

        /// <inheritdoc />
        public IEnumerator<string> GetEnumerator() => SyncLogPaths.Concat(AdditionalFilesPaths).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
        #endregion
    }
}
