/*
 * Plain record of one uninstall for the history: leftover counts found and handled, freed bytes,
 * and an optional registry backup.
 */
using System;

namespace AlroZo.Models
{
    /// <summary>卸载历史中的一条记录。</summary>
    internal sealed class HistoryEntry
    {
        public DateTime Time;
        public string Name, Publisher;
        public bool Forced;
        public int Found, Deleted, Pending, Failed;
        public long FreedBytes;
        public string BackupFile;   // 可撤销时指向注册表备份
    }
}
