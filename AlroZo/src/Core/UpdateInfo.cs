/*
 * Plain data for one available release: version, download URL, SHA-256, date, notes and size.
 */
using System;

namespace AlroZo.Core
{
    /// <summary>更新服务器上 update.json 描述的新版本。</summary>
    internal sealed class UpdateInfo
    {
        public Version Version;
        public string Url, Sha256, Date, Notes;
        public long Size;
    }
}
