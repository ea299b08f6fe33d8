namespace AlroZo.Core
{
    /// <summary>建议等级：直接删 / 谨慎 / 移动 / 卸载 / 保留 / 不确定。</summary>
    internal enum AdviceLevel { Clean, Caution, Move, Uninstall, Keep, Unknown, Large }

    /// <summary>单个条目的处理结果。</summary>
    internal enum ItemOutcome { Deleted, PendingReboot, Failed }

    /// <summary>卸载程序的执行结果。</summary>
    internal enum UninstallOutcome { Completed, Skipped, StartFailed }
}
