/*
 * Counters and per-item outcomes of one cleanup run. Outcomes maps each LeftoverItem to its
 * result, and Errors collects messages as text.
 */
using System.Collections.Generic;
using AlroZo.Core;

namespace AlroZo.Models
{
    /// <summary>一次清理的结果。</summary>
    internal sealed class CleanResult
    {
        public int Deleted, PendingReboot, Failed;
        public List<string> Errors = new List<string>();
        public string BackupFile;   // 注册表备份文件；没有注册表项时为 null
        public Dictionary<LeftoverItem, ItemOutcome> Outcomes = new Dictionary<LeftoverItem, ItemOutcome>();
    }
}
