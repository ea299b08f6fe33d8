namespace AlroZo.Models
{
    /// <summary>残留条目的类型。</summary>
    internal enum LeftoverKind { Folder, File, RegistryKey, RegistryValue, Service, ScheduledTask }
}
