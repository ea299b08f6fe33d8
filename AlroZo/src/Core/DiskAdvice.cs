/*
 * Holds one piece of advice about a folder: its level, what it is, what to do, an optional owning
 * app and action. LevelText maps each level to a short label.
 */
using System;
using Microsoft.Win32;
using AlroZo.Models;

namespace AlroZo.Core
{
    /// <summary>
    /// 这个文件夹是干什么的——给一句话说明，以及能不能清理。
    /// </summary>
    internal sealed class DiskAdvice
    {
        public AdviceLevel Level;
        public string What;     // 这是什么
        public string Advice;   // 能删吗 / 怎么删
        public InstalledApp Owner;
        public string Action;
        public static string LevelText(AdviceLevel l)
        {
            // Any level without its own case, including undefined enum values, gets the "purpose
            // unknown" label.
            switch (l)
            {
                case AdviceLevel.Clean: return "可以清理";
                case AdviceLevel.Caution: return "按需清理";
                case AdviceLevel.Move: return "建议迁移";
                case AdviceLevel.Uninstall: return "不用可卸载";
                case AdviceLevel.Keep: return "请勿删除";
                default: return "用途不明";
            }
        }
    }
}
