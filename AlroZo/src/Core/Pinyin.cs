/*
 * Builds lowercase initial-letter keys for names, so that a short Latin query such as "wx" can
 * match a Chinese program name. Initials walks the name and takes one letter for each CJK
 * character through LettersOf, and one letter for each run of ASCII letters or digits. LettersOf
 * looks up the character's two-byte code page 936 value in the sorted Starts ranges, then adds any
 * letters from ExtraMap, which is parsed once from the Extra string. Characters with several
 * readings multiply the variant list, and the variants are joined with '|'. LooksLikeInitials is a
 * separate check that a query is worth matching this way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlroZo.Core
{
    /// <summary>
    /// 拼音首字母搜索（输入 "wx" 找到“微信”）。一级汉字按 GB2312 的拼音排序区间取首字母；
    /// 多音字和常用的二级汉字查下面的小表。
    /// </summary>
    internal static class Pinyin
    {
        /// <summary>输入像不像首字母缩写：只有英文字母，1～8 个。</summary>
        public static bool LooksLikeInitials(string q)
        {
            // An empty query and a query longer than 8 characters are both rejected before any
            // character is checked.
            if (string.IsNullOrEmpty(q) || q.Length > 8) return false;
            foreach (char c in q)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))) return false;
            return true;
        }

        /// <summary>
        /// 名字的首字母（小写）：汉字取拼音首字母，英文单词和数字取第一个字符。
        /// 多音字的几种读法都列出来，以 '|' 分隔，例如“重庆” → "zq|cq"。
        /// </summary>
        public static string Initials(string name)
        {
            // The list starts with one empty variant, so the first letter found has something to
            // append to.
            var variants = new List<string> { "" };
            char prev = ' ';
            foreach (char c in name ?? "")
            {
                string letters = null;
                if (c >= 0x4E00 && c <= 0x9FFF) letters = LettersOf(c);
                else if (IsWordChar(c) && !IsWordChar(prev)) letters = char.ToLowerInvariant(c).ToString();
                prev = c;
                // Characters that yield no letter leave the variants unchanged. Otherwise every
                // existing variant gets each letter appended, in letter order. For "重庆", 重 gives
                // "z" and "c", producing ["z","c"]; 庆 has one letter, producing ["zq","cq"]. The
                // Take(16) cap drops the later combinations.
                if (string.IsNullOrEmpty(letters)) continue;
                // 多音字：每种读法各成一个变体（常用读法在前），最多 16 个
                variants = letters.SelectMany(l => variants.Select(v => v + l)).Take(16).ToList();
            }
            // Distinct merges readings that produce the same sequence. A null or empty name
            // returns "".
            return string.Join("|", variants.Distinct());
        }

        static bool IsWordChar(char c) => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');

        // GB2312 一级汉字（按拼音排序）各首字母的起始编码；i、u、v 没有汉字
        static readonly int[] Starts = { 0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC,
                                         0xC2E8, 0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1, 0xD7FA };
        /// <summary>
        /// Letter i pairs with the range [Starts[i], Starts[i+1]). Starts therefore has one more
        /// entry than this string, and its last entry is only an upper bound.
        /// </summary>
        const string StartLetters = "abcdefghjklmnopqrstwxyz";

        // 多音字（列出各读法的首字母）与不在一级字库里的常用字
        const string Extra = "重zc长cz行xh乐ly会hk调dt传cz藏cz单ds朝cz曾zc解jx便bp校xj省sx参cs率ls乘cs区qo仇cq厦xs石sd属sz系xj" +
                             "着zc弹dt泊bp否fp给gj卡kq壳kq暴bp曝pb强qj刹cs识sz宿sx提td车cj秘mb贾jg盛sc奇qj查cz番fp柏bp句jg" +
                             "哔b昕x逍x咪m浏l穹q嗨h炫x喵m嘀d嘟d叽j咔k琪q琳l瑶y晟s昊h钰y";

        /// <summary>
        /// Built once when the type is first used.
        /// </summary>
        static readonly Dictionary<char, string> ExtraMap = BuildExtra();
        /// <summary>
        /// Fetched on the first lookup and reused for every later one.
        /// </summary>
        static Encoding gb;

        /// <summary>
        /// Each character at or above 0x4E00 opens a new key with an empty value, and the Latin
        /// letters after it are appended to that key. "重zc" becomes 重 → "zc".
        /// </summary>
        static Dictionary<char, string> BuildExtra()
        {
            var map = new Dictionary<char, string>();
            char key = '\0';
            foreach (char c in Extra)
                if (c >= 0x4E00) { key = c; map[c] = ""; }
                else map[key] += c;
            return map;
        }

        static string LettersOf(char c)
        {
            string s = "";
            try
            {
                if (gb == null) gb = Encoding.GetEncoding(936);
                byte[] b = gb.GetBytes(new[] { c });
                // Characters that encode to one byte, or that cannot be encoded, get code 0, which
                // lies in no range.
                int code = b.Length == 2 ? b[0] << 8 | b[1] : 0;
                for (int i = 0; i < StartLetters.Length; i++)
                    if (code >= Starts[i] && code < Starts[i + 1]) { s = StartLetters[i].ToString(); break; }
            }
            catch (Exception e) when (e is NotSupportedException || e is ArgumentException) { }
            // Table letters are appended after the range letter, skipping any already present. If
            // the range gives "c" and the table holds "cz", the result is "cz". If the encoding
            // threw, s is still "" and only table letters apply.
            if (ExtraMap.TryGetValue(c, out var more))
                foreach (char l in more)
                    if (s.IndexOf(l) < 0) s += l;
            return s;
        }
    }
}
