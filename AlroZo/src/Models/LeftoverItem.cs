/*
 * One leftover found after uninstalling. Kind decides which fields apply and how Identity is built
 * for deduplication.
 */
using Microsoft.Win32;

namespace AlroZo.Models
{
    /// <summary>卸载后留下的一项：文件夹、文件、注册表键或值、服务、计划任务。</summary>
    internal sealed class LeftoverItem
    {
        public LeftoverKind Kind;
        public string Path;         // 文件、文件夹的路径；服务名；注册表项的显示路径
        public string Name;         // 计划任务的完整名称
        public RegistryHive Hive;
        public string KeyPath, ValueName;
        public long Size;
        public string Reason;       // 为什么认为它是残留
        public bool Recommended;    // 默认勾选；可能与其他程序共用时为 false
        public InstalledApp Owner;

        /// <summary>
        /// Only these two kinds use Path as a file system path.
        /// </summary>
        public bool IsFileSystem => Kind == LeftoverKind.Folder || Kind == LeftoverKind.File;
        public bool IsRegistry => Kind == LeftoverKind.RegistryKey || Kind == LeftoverKind.RegistryValue;

        /// <summary>同一样东西的唯一标识，用来去重。</summary>
        public string Identity
        {
            get
            {
                switch (Kind)
                {
                    // Uses the enum names, so RegistryKey, LocalMachine and "SOFTWARE\Foo" give
                    // "registrykey:localmachine\software\foo".
                    case LeftoverKind.RegistryKey: return (Kind + ":" + Hive + "\\" + KeyPath).ToLowerInvariant();
                    // A double backslash separates the key path from the value name, so a value
                    // never gets the same identity as a subkey with the same name.
                    case LeftoverKind.RegistryValue: return (Kind + ":" + Hive + "\\" + KeyPath + "\\\\" + ValueName).ToLowerInvariant();
                    case LeftoverKind.ScheduledTask: return (Kind + ":" + Name).ToLowerInvariant();
                    // Folders, files and services are identified by Path with its trailing
                    // backslash removed, in lowercase.
                    default: return (Kind + ":" + Path?.TrimEnd('\\')).ToLowerInvariant();
                }
            }
        }
    }
}
