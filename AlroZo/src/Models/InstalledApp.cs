/*
 * One program entry read from the uninstall registry. UninstallerMissing, IsOrphan and
 * CanUninstallSilently are computed on demand from the file system and UninstallRunner.
 */
using System;
using System.IO;
using Microsoft.Win32;
using AlroZo.Core;

namespace AlroZo.Models
{
    /// <summary>一个已安装的程序：取自注册表 Uninstall 下的一个键。</summary>
    internal sealed class InstalledApp
    {
        public RegistryHive Hive;
        public string KeyPath;          // 相对于 Hive 的键路径
        public string Name, Publisher, Version;
        public DateTime? InstallDate;
        public string InstallLocation;  // 已经 PathUtil.Clean 过，没有时为 null
        public string DisplayIcon, UninstallString, QuietUninstallString;
        public bool IsMsi;
        public long SizeBytes;
        public string Initials;         // 拼音首字母；多音字的几种读法以 '|' 分隔
        public DateTime? LastUsed;
        public bool UsageScanned;

        /// <summary>
        /// Null until UninstallerMissing is first read. The rule is: not MSI, and either a blank
        /// uninstall string or a parsed executable that does not exist. A command that cannot be
        /// parsed counts as present.
        /// </summary>
        bool? uninstallerMissing;

        /// <summary>卸载命令指向的程序已经不存在（msiexec 的卸载不算）；第一次读取时定下，卸载程序运行时删掉自己也不改变它。</summary>
        public bool UninstallerMissing => uninstallerMissing ?? (bool)(uninstallerMissing = !IsMsi
            && (string.IsNullOrWhiteSpace(UninstallString) || PathUtil.SplitCommand(UninstallString, out string exe, out _) && !File.Exists(exe)));

        /// <summary>卸载程序、安装目录和图标都已不存在：只剩注册表里的卸载信息。</summary>
        public bool IsOrphan
        {
            get
            {
                // An existing uninstaller rules out orphan status, whatever else is missing.
                if (!UninstallerMissing) return false;
                if (InstallLocation != null && Directory.Exists(InstallLocation)) return false;
                // DisplayIcon may carry an icon index after the path, which ParseIconLocation
                // separates. A missing icon path counts as gone.
                string icon = PathUtil.ParseIconLocation(DisplayIcon, out _);
                return icon == null || !File.Exists(icon);
            }
        }

        /// <summary>能不能不弹界面地卸载：有静默卸载命令、MSI，或认得出安装程序的类型。</summary>
        public bool CanUninstallSilently => QuietUninstallString != null || IsMsi || UninstallRunner.SilentSwitch(this) != null;

        /// <summary>在注册表编辑器里显示的完整路径。</summary>
        public string RegistryDisplayPath => RegistryUtil.FullPath(Hive, KeyPath);
    }
}
