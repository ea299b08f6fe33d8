/*
 * Holds one current default association for a file extension or a protocol: its group, type name,
 * handling app, icon-usable executable, ProgId, and flags for store apps and missing programs.
 */
using AlroZo.Models;

namespace AlroZo.Core
{
    /// <summary>一条当前默认关联</summary>
    internal sealed class AssocInfo
    {
        public string Ext;          // ".pdf" 或 "http"
        public bool IsProtocol;
        public string Group;        // 图片、视频、音频、文档、压缩包、…
        public string TypeName;     // 类型名
        public string AppName;
        public string ExePath;      // 能当图标使用的程序路径
        public string ProgId;
        public bool IsStoreApp;     // 应用商店里的程序没有可抽的目标文件
        public bool Broken;         // 注册表记着一个已经没有的程序
        public InstalledApp Owner;
        public bool HasDefault { get { return AppName != null || ExePath != null; } }
        public string Display { get { return IsProtocol ? Ext + "://" : Ext; } }
    }
}
