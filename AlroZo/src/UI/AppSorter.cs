/*
 * Orders program-list rows by reading the InstalledApp stored in each ListViewItem's Tag and
 * comparing the field chosen by Key, with Ascending flipping the result. Ties always fall back to
 * an ascending culture-aware name comparison, so rows with equal keys keep a predictable order.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;
using AlroZo.Models;

namespace AlroZo.UI
{
    /// <summary>程序列表的排序：名称按中文拼音序，其余按数值；未知值总排在最后。</summary>
    internal sealed class AppSorter : IComparer
    {
        static readonly CompareInfo Zh = CultureInfo.GetCultureInfo("zh-CN").CompareInfo;

        public SortKey Key = SortKey.Name;
        public bool Ascending = true;

        public int Compare(object x, object y)
        {
            var a = (InstalledApp)((ListViewItem)x).Tag;
            var b = (InstalledApp)((ListViewItem)y).Tag;
            int r;
            switch (Key)
            {
                case SortKey.Size: r = Cmp(a.SizeBytes > 0 ? a.SizeBytes : (long?)null, b.SizeBytes > 0 ? b.SizeBytes : (long?)null); break;
                case SortKey.InstallDate: r = Cmp(a.InstallDate, b.InstallDate); break;
                case SortKey.LastUsed: r = Cmp(a.LastUsed, b.LastUsed); break;
                default: r = Ascending ? Name(a, b) : -Name(a, b); break;
            }
            // 相同时按名称升序，顺序稳定
            return r != 0 ? r : Name(a, b);
        }

        static int Name(InstalledApp a, InstalledApp b) => Zh.Compare(a.Name ?? "", b.Name ?? "", CompareOptions.IgnoreCase);

        // 没有值的排在最后，不随升降序翻转
        int Cmp<T>(T? a, T? b) where T : struct, IComparable<T>
        {
            // A present value sorts before a missing one in either direction. Cmp(5, null) gives
            // -1 and Cmp(null, 5) gives 1, and the Ascending flip is never applied to these cases.
            if (a == null || b == null) return a == null ? (b == null ? 0 : 1) : -1;
            int r = a.Value.CompareTo(b.Value);
            return Ascending ? r : -r;
        }
    }
}
