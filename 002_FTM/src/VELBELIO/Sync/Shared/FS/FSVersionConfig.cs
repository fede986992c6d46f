/*
 * Fixes the sync format version to its only value, FS1_0, which the provider factory checks before
 * building anything.
 */
using System;
using VELBELIO.Sync.Data;

namespace VELBELIO.Sync.Shared.FS
{
    #region enums
    public class FSVersionConfig
    {
        public static FS Version
        {
            get
            {
                return FS.FS1_0;
            }
        }
        public enum FS
        {
            FS1_0
        }
    }

    #endregion
}
