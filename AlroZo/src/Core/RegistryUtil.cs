/*
 * Small helpers over the 64-bit registry view. FullPath formats a hive and key as the registry
 * editor shows them, and KeyExists and Read open a key under the hive's base key. Str and Value
 * turn a single value into trimmed text. Read swallows access and IO failures, so callers simply
 * get no callback, and Value is built on Read by capturing the result in a closure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace AlroZo.Core
{
    /// <summary>注册表小工具。键路径都相对于根键，64 位系统上按 64 位视图访问（32 位程序的键带 WOW6432Node）。</summary>
    internal static class RegistryUtil
    {
        /// <summary>注册表编辑器里的完整路径，例如 HKEY_LOCAL_MACHINE\SOFTWARE\...。</summary>
        public static string FullPath(RegistryHive hive, string keyPath)
        {
            string root;
            switch (hive)
            {
                case RegistryHive.ClassesRoot: root = "HKEY_CLASSES_ROOT"; break;
                case RegistryHive.CurrentUser: root = "HKEY_CURRENT_USER"; break;
                case RegistryHive.LocalMachine: root = "HKEY_LOCAL_MACHINE"; break;
                case RegistryHive.Users: root = "HKEY_USERS"; break;
                case RegistryHive.CurrentConfig: root = "HKEY_CURRENT_CONFIG"; break;
                // Any other hive falls back to the enum name.
                default: root = hive.ToString(); break;
            }
            // Surrounding backslashes are trimmed: (LocalMachine, "\SOFTWARE\X\") gives
            // HKEY_LOCAL_MACHINE\SOFTWARE\X.
            return string.IsNullOrEmpty(keyPath) ? root : root + "\\" + keyPath.Trim('\\');
        }

        /// <summary>键是否还在（没有权限读取也算在）。</summary>
        public static bool KeyExists(RegistryHive hive, string keyPath)
        {
            // An empty path counts as absent rather than as the hive itself.
            if (string.IsNullOrEmpty(keyPath)) return false;
            try
            {
                // OpenSubKey returns null for a missing key. An access-denied exception is
                // answered with true, so a key that cannot be read is not reported as gone.
                using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var key = root.OpenSubKey(keyPath))
                    return key != null;
            }
            catch (SecurityException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        /// <summary>打开键交给 read；键不存在、没有权限或读不出时什么也不做。</summary>
        public static void Read(RegistryHive hive, string keyPath, Action<RegistryKey> read)
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var k = root.OpenSubKey(keyPath))
                    if (k != null) read(k);
            }
            catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException || e is IOException) { }
        }

        /// <summary>键里的一个值，转成文字并去掉首尾空白；没有或为空时为 null。</summary>
        public static string Str(RegistryKey k, string name)
        {
            // Non-string values such as DWORDs are formatted with the invariant culture, so 1
            // becomes "1". A value that is empty or only whitespace becomes null.
            var s = Convert.ToString(k.GetValue(name), CultureInfo.InvariantCulture)?.Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>打开键读一个值（同 Str）；键不存在或读不出时为 null。</summary>
        public static string Value(RegistryHive hive, string keyPath, string name)
        {
            string v = null;
            // v stays null when the key cannot be opened or the value is missing.
            Read(hive, keyPath, k => v = Str(k, name));
            return v;
        }
    }
}
