/*
 * Explains disk usage offline: given a path, it says what the item is and whether it can be kept,
 * cleaned, moved or uninstalled. The static constructor fills two tables once. The first is a rule
 * table of path patterns, with "C:" rewritten to the system drive. The second maps file extensions
 * to advice. Key turns any user-profile prefix into "~" so both tables compare paths in one form.
 * SetApps must run with the installed-app list before OwnerOf, GuessApps and the "folder holds
 * software" branch can find anything. Until then they see empty lists. Explain tries, in order:
 * the longest matching rule, the extension table, the owning app, apps installed beneath a folder,
 * container child text, and finally a generic answer. CanRemove is a separate last check before
 * deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AlroZo.Models;

namespace AlroZo.Core
{
    /// <summary>
    /// 磁盘用量的通俗解释：看到一个陌生的文件夹，先搞清楚它是什么、删掉会怎样。
    /// 解释完全在本机离线完成：按固定路径规则给出含义和建议，再结合已安装软件、
    /// 扩展名和下级文件夹的名字进一步判断。
    /// </summary>
    static class DiskAdvisor
    {
        /// <summary>
        /// The system drive root without its trailing backslash, e.g. "D:\" becomes "D:". Compile
        /// substitutes this for "C:". An empty SystemDirectory is passed as null, GetPathRoot then
        /// returns null, and the "C:\" fallback is used.
        /// </summary>
        static readonly string SysDrive = (Path.GetPathRoot(Environment.SystemDirectory is "" ? null : Environment.SystemDirectory) ?? @"C:\").TrimEnd('\\');

        /// <summary>
        /// One entry in the rule table. R fills only Re, Level, What, Advice and Action. C also
        /// sets Container and the three child fields.
        /// </summary>
        sealed class Rule
        {
            /// <summary>
            /// Anchored at the start, and the match must end at a backslash or the end of the key.
            /// So "C:\Windows" matches "C:\Windows\Temp" but not "C:\Windows.old", where the next
            /// character is '.'.
            /// </summary>
            public Regex Re;
            public AdviceLevel Level;
            public string What, Advice;
            public string Action;              // 可直接跳转的动作：pagefile / cleanmgr / hibernate
            public bool Container;             // 真正的容器：下级内容千差万别，须排除已安装软件
            public AdviceLevel ChildLevel;     // Container 时，下级内容的级别
            /// <summary>
            /// Null for containers registered without child text (only "~\AppData" here); Explain's
            /// child branch is skipped when ChildWhat is null.
            /// </summary>
            public string ChildWhat, ChildAdvice; // {0} = 子项名
        }

        // 用户目录前缀：把具体的用户名换成 ~
        static readonly Regex UserPrefix = new Regex(@"^[A-Za-z]:\\Users\\(?!(Public|Default|Default User|All Users)(\\|$))[^\\]+",
                                                     RegexOptions.IgnoreCase);

        /// <summary>
        /// Kept in registration order. Best compares match lengths with a strict '&gt;', so when
        /// two rules match the same length, the one registered first wins.
        /// </summary>
        static readonly List<Rule> Rules = new List<Rule>();
        /// <summary>
        /// Keys are the dotted extension, e.g. ".zip", compared case-insensitively. PersonalOnly
        /// entries apply only when the key also matches Personal. A repeated extension in a later E
        /// call would overwrite the earlier entry.
        /// </summary>
        static readonly Dictionary<string, (AdviceLevel Level, string What, string Advice, bool PersonalOnly)> Extensions =
            new Dictionary<string, (AdviceLevel, string, string, bool)>(StringComparer.OrdinalIgnoreCase);

        /// 个人文件夹：部分扩展名只有位于这里时才按扩展名解释
        static readonly Regex Personal = new Regex(
            @"^(~\\(Desktop|Downloads|Documents|Videos|Pictures|Music|OneDrive[^\\]*)|[A-Za-z]:\\Users\\Public)(\\|$)",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Adds a plain rule. A plain rule's own text answers both for the exact path and for
        /// anything deeper that no longer rule claims.
        /// </summary>
        static void R(string pattern, AdviceLevel level, string what, string advice, string action = null)
        {
            // Action is copied unchanged into DiskAdvice.Action by Explain.
            Rules.Add(new Rule { Re = Compile(pattern), Level = level, What = what, Advice = advice, Action = action });
        }

        /// <summary>
        /// Adds a container rule. Its own text is used only on an exact hit; deeper items go on
        /// through the rest of Explain and may use the child text.
        /// </summary>
        static void C(string pattern, AdviceLevel level, string what, string advice,
                      AdviceLevel childLevel = AdviceLevel.Unknown, string childWhat = null, string childAdvice = null)
        {
            // Container = true also makes IsGenericDir treat an exact hit on this path as a shared
            // directory that no app may own.
            Rules.Add(new Rule
            {
                Re = Compile(pattern), Level = level, What = what, Advice = advice,
                Container = true, ChildLevel = childLevel, ChildWhat = childWhat, ChildAdvice = childAdvice
            });
        }

        /// <summary>
        /// Turns a rule pattern into an anchored, case-insensitive regex.
        /// </summary>
        static Regex Compile(string pattern)
        {
            // Only the literal "C:" is rewritten, so "~" patterns are unaffected and still depend
            // on Key's prefix replacement.
            pattern = pattern.Replace("C:", SysDrive);
            // Escaping makes '.', '(', ')' and spaces literal. The escaped "*" then becomes
            // [^\\]*, a wildcard inside one path segment. For example, "User Data\*\Cache" matches
            // "User Data\Profile 1\Cache" but cannot span two folders.
            return new Regex("^" + Regex.Escape(pattern).Replace(@"\*", @"[^\\]*") + @"(?=\\|$)",
                             RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Registers each space-separated extension in exts with the same advice, prefixing a dot.
        /// </summary>
        static void E(string exts, AdviceLevel level, string what, string advice, bool personalOnly = false)
        {
            // A double space would produce an empty entry, registering the key "." alone.
            foreach (var e in exts.Split(' '))
                Extensions["." + e] = (level, what, advice, personalOnly);
        }

        /// <summary>
        /// Runs once before the first use of any member. Registration order matters only for rules
        /// that match the same length.
        /// </summary>
        static DiskAdvisor()
        {
            // ---------------------------------------------------------------
            // 系统盘根目录
            // ---------------------------------------------------------------
            C(@"C:", AdviceLevel.Keep, "系统盘（C 盘）", "系统和大多数软件都装在这里，建议至少保留 15% 的可用空间",
              AdviceLevel.Unknown, "C 盘根目录中的“{0}”", "可能是某个软件或你自己创建的；先确认用途，如果是软件的安装目录，请通过卸载删除");
            // The "pagefile" action lets the caller jump to virtual-memory settings; a plain rule
            // keeps this advice even for deeper paths.
            R(@"C:\pagefile.sys", AdviceLevel.Keep, "虚拟内存文件：内存不够用时，Windows 把暂时用不到的数据放到这里", "不要删除。C 盘紧张时，可以把虚拟内存设置到其他盘", "pagefile");
            R(@"C:\swapfile.sys", AdviceLevel.Keep, "应用交换文件，供微软商店应用挂起时使用", "由系统自动管理，不要删除");
            R(@"C:\hiberfil.sys", AdviceLevel.Caution, "休眠文件：电脑休眠和“快速启动”时，用来保存内存中的内容，大小约为内存的 40%", "不用休眠的话可以关闭休眠来删除它（“快速启动”也会一起关闭，开机可能慢几秒）", "hibernate");
            // The trailing wildcard covers every name in the drive root that starts with
            // "DumpStack.log". This includes the bare "DumpStack.log" and, for example,
            // "DumpStack.log.tmp".
            R(@"C:\DumpStack.log*", AdviceLevel.Clean, "系统崩溃时记录的启动日志", "可以删除，一般很小");
            R(@"C:\Windows.old", AdviceLevel.Caution, "旧版本的 Windows：升级系统后保留的旧系统文件，用于回退到之前的版本", "确认新系统使用正常、不需要回退后，用系统“磁盘清理”删除（直接删除会提示没有权限）；升级 10 天后系统也会自动删除", "cleanmgr");
            R(@"C:\$Recycle.Bin", AdviceLevel.Caution, "回收站：已删除、但还没有彻底清除的文件", "确认里面没有需要找回的文件后，清空回收站");
            R(@"C:\System Volume Information", AdviceLevel.Keep, "系统还原点和卷影副本", "不要手动修改。还原点占用太多时，可在“系统属性 → 系统保护 → 配置”中调小最大使用量");
            R(@"C:\$WinREAgent", AdviceLevel.Caution, "系统更新恢复环境时使用的临时文件夹", "通常更新完成后会自动删除，建议先保留");
            R(@"C:\Boot", AdviceLevel.Keep, "系统启动文件", "不要删除");
            R(@"C:\Recovery", AdviceLevel.Keep, "系统恢复环境", "用于系统故障时修复电脑，不要删除");
            R(@"C:\PerfLogs", AdviceLevel.Clean, "系统性能日志（通常是空的）", "可以删除");
            R(@"C:\Intel", AdviceLevel.Caution, "Intel 驱动安装时留下的日志和解压文件", "驱动装好后一般可以删除，体积通常很小");
            R(@"C:\AMD", AdviceLevel.Clean, "AMD 显卡驱动的安装包解压目录", "驱动装好后可以删除");
            R(@"C:\NVIDIA", AdviceLevel.Clean, "NVIDIA 显卡驱动的安装包解压目录", "驱动装好后可以删除");
            R(@"C:\OneDriveTemp", AdviceLevel.Clean, "OneDrive 的临时文件", "可以删除");
            R(@"C:\inetpub", AdviceLevel.Caution, "IIS 网站服务器的目录", "没有用到 IIS 的话，可以在“启用或关闭 Windows 功能”中关闭 IIS");
            R(@"C:\msys64", AdviceLevel.Uninstall, "MSYS2 开发环境", "不用的话可以卸载；也可以重新安装到其他盘");

            // ---------------------------------------------------------------
            // Windows 文件夹
            // ---------------------------------------------------------------
            R(@"C:\Windows", AdviceLevel.Keep, "Windows 系统文件夹", "系统运行必需，不要手动删除里面的文件；用“建议清理”中的系统项目安全清理");
            // This rule is longer than "C:\Windows", so it wins for everything beneath. Its Keep
            // level on an exact hit also stops IsGenericDir from letting this folder be an
            // ownership directory.
            R(@"C:\Windows\WinSxS", AdviceLevel.Keep, "组件存储：系统更新和功能所需的组件。很多文件和 System32 是同一份（硬链接），实际占用比显示的小", "绝对不要手动删除。可用系统“磁盘清理 → 清理系统文件”缩小它", "cleanmgr");
            R(@"C:\Windows\Installer", AdviceLevel.Keep, "已安装程序的安装包缓存（.msi / .msp）", "不要删除，否则这些程序将无法卸载、修复或更新");
            R(@"C:\Windows\System32", AdviceLevel.Keep, "Windows 核心系统文件", "不要删除");
            R(@"C:\Windows\System32\DriverStore", AdviceLevel.Keep, "驱动程序仓库：安装过的所有驱动", "不要手动删除；旧驱动可以用系统“磁盘清理”中的“设备驱动程序包”清理", "cleanmgr");
            R(@"C:\Windows\SysWOW64", AdviceLevel.Keep, "32 位程序使用的系统组件", "不要删除");
            R(@"C:\Windows\SoftwareDistribution", AdviceLevel.Caution, "Windows 更新的工作目录", "只有其中的 Download 文件夹可以清理（见“建议清理”）");
            // Longer than the SoftwareDistribution rule above, so only this subfolder is rated
            // Clean while its parent stays Caution.
            R(@"C:\Windows\SoftwareDistribution\Download", AdviceLevel.Clean, "Windows 更新下载的安装包", "更新装好后就没用了，可以放心清理");
            R(@"C:\Windows\SoftwareDistribution\DataStore", AdviceLevel.Keep, "Windows 更新的历史记录数据库", "不要删除");
            R(@"C:\Windows\Temp", AdviceLevel.Clean, "系统临时文件", "可以放心清理（正在使用的文件会自动跳过）");
            R(@"C:\Windows\Logs", AdviceLevel.Clean, "系统日志", "可以清理较旧的日志");
            R(@"C:\Windows\Logs\CBS", AdviceLevel.Clean, "系统组件更新的日志（有时会变得很大）", "可以清理较旧的日志");
            R(@"C:\Windows\Minidump", AdviceLevel.Clean, "蓝屏时生成的小型内存转储", "不需要排查蓝屏原因的话，可以删除");
            R(@"C:\Windows\MEMORY.DMP", AdviceLevel.Clean, "蓝屏时生成的完整内存转储（通常很大）", "不需要排查蓝屏原因的话，可以删除");
            R(@"C:\Windows\LiveKernelReports", AdviceLevel.Clean, "系统或驱动出错时生成的诊断转储", "可以删除");
            R(@"C:\Windows\Prefetch", AdviceLevel.Keep, "预读取数据：记录程序启动信息，加快程序打开速度", "体积很小，不需要清理（轻卸也用它判断程序最近的使用时间）");
            R(@"C:\Windows\ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization", AdviceLevel.Clean, "传递优化缓存：Windows 更新从其他电脑下载和分享更新的缓存", "可以放心清理");
            R(@"C:\Windows\Fonts", AdviceLevel.Keep, "系统和软件安装的字体", "不要删除");
            R(@"C:\Windows\assembly", AdviceLevel.Keep, ".NET 程序集缓存", "不要删除");
            R(@"C:\Windows\Microsoft.NET", AdviceLevel.Keep, ".NET 运行库", "不要删除");
            R(@"C:\Windows\servicing", AdviceLevel.Keep, "Windows 更新服务组件", "不要删除");
            R(@"C:\Windows\SystemApps", AdviceLevel.Keep, "系统自带应用", "不要删除");
            R(@"C:\Windows\IME", AdviceLevel.Keep, "输入法组件", "不要删除");

            // ---------------------------------------------------------------
            // 软件安装目录
            // ---------------------------------------------------------------
            C(@"C:\Program Files", AdviceLevel.Keep, "64 位软件的默认安装位置", "不要直接删除里面的文件夹；不用的软件请在轻卸里卸载",
              AdviceLevel.Caution, "“{0}”：某个软件的安装目录（不在已安装列表中）", "可能是免安装软件，或已卸载软件留下的残留；确认不再使用后可以删除");
            // Needed separately: the "C:\Program Files" regex does not match "C:\Program Files
            // (x86)", because the character after "Files" is a space, not a backslash or the end.
            C(@"C:\Program Files (x86)", AdviceLevel.Keep, "32 位软件的默认安装位置", "不要直接删除里面的文件夹；不用的软件请在轻卸里卸载",
              AdviceLevel.Caution, "“{0}”：某个软件的安装目录（不在已安装列表中）", "可能是免安装软件，或已卸载软件留下的残留；确认不再使用后可以删除");
            // "Program Files\Windows*" below matches this path with the same length; because this
            // rule is registered first, its text wins.
            R(@"C:\Program Files\WindowsApps", AdviceLevel.Keep, "微软商店应用的安装目录", "不要手动删除；在“设置 → 应用”中卸载不用的商店应用");
            R(@"C:\Program Files\Common Files", AdviceLevel.Keep, "多个软件共用的组件", "不要删除");
            R(@"C:\Program Files (x86)\Common Files", AdviceLevel.Keep, "多个软件共用的组件", "不要删除");
            // The wildcard covers every folder whose name starts with "Windows" directly under
            // Program Files.
            R(@"C:\Program Files\Windows*", AdviceLevel.Keep, "Windows 自带组件", "不要删除");
            R(@"C:\Program Files (x86)\Windows*", AdviceLevel.Keep, "Windows 自带组件", "不要删除");
            R(@"C:\Program Files (x86)\Microsoft\EdgeWebView", AdviceLevel.Keep, "Edge WebView2 运行库：很多软件靠它显示界面", "不要删除");
            R(@"C:\Program Files\dotnet", AdviceLevel.Keep, ".NET 运行库：很多软件需要它才能运行", "不要直接删除；旧版本可以在“设置 → 应用”中卸载");
            R(@"C:\Program Files (x86)\dotnet", AdviceLevel.Keep, ".NET 运行库（32 位）", "不要直接删除；旧版本可以在“设置 → 应用”中卸载");
            R(@"C:\Program Files (x86)\Microsoft\EdgeCore", AdviceLevel.Keep, "Edge 浏览器的核心组件（会保留几个版本）", "由 Edge 自动更新管理，旧版本会被自动清理，不要手动删除");
            R(@"C:\Program Files (x86)\Microsoft\EdgeUpdate", AdviceLevel.Keep, "Edge 自动更新程序", "不要删除");
            R(@"C:\Program Files (x86)\Microsoft\Temp", AdviceLevel.Clean, "Edge 更新时的临时文件", "可以删除");
            R(@"C:\Program Files\Microsoft Office", AdviceLevel.Uninstall, "Microsoft Office 办公软件", "正在使用的话不要删除");
            R(@"C:\Program Files (x86)\Steam\steamapps", AdviceLevel.Move, "Steam 下载的游戏", "在 Steam“设置 → 存储空间”中添加其他盘的库文件夹，把游戏移过去；不玩的游戏直接在 Steam 中卸载");
            R(@"C:\Program Files\Epic Games", AdviceLevel.Move, "Epic 游戏平台下载的游戏", "不玩的游戏在 Epic 中卸载；新游戏可以安装到其他盘");
            R(@"C:\Program Files\NVIDIA Corporation", AdviceLevel.Keep, "NVIDIA 显卡驱动和组件", "不要删除");
            R(@"C:\Program Files\Docker", AdviceLevel.Uninstall, "Docker Desktop 程序", "镜像和容器数据在 AppData 的 Docker 文件夹中");

            // ---------------------------------------------------------------
            // ProgramData
            // ---------------------------------------------------------------
            C(@"C:\ProgramData", AdviceLevel.Caution, "所有用户共享的软件数据（隐藏文件夹）", "里面是各软件的配置和数据，不确定时不要删除",
              AdviceLevel.Caution, "“{0}”的软件数据", "对应的软件卸载后通常可以删除；正在使用的话不要删除");
            // Each ProgramData rule here is longer than the container, so none of these paths
            // reach the container's child text.
            R(@"C:\ProgramData\Package Cache", AdviceLevel.Keep, "Visual Studio、.NET 等程序的安装缓存", "不要删除，否则相关程序可能无法修复、更新或卸载");
            R(@"C:\ProgramData\Microsoft\Windows\WER", AdviceLevel.Clean, "Windows 错误报告", "可以放心清理");
            R(@"C:\ProgramData\Microsoft\Search", AdviceLevel.Caution, "Windows 搜索索引", "不要直接删除。太大的话可在“索引选项 → 高级”中重建索引");
            R(@"C:\ProgramData\Microsoft\Windows Defender", AdviceLevel.Keep, "Windows 安全中心（杀毒软件）的病毒库和数据", "不要删除");
            // Registered after the deeper Microsoft rules, but order does not matter here: longer
            // matches win regardless.
            R(@"C:\ProgramData\Microsoft", AdviceLevel.Keep, "Windows 和微软软件的共享数据", "不要删除");
            R(@"C:\ProgramData\Docker", AdviceLevel.Caution, "Docker 的镜像和容器数据", "用 docker system prune 清理不用的镜像和容器");
            R(@"C:\ProgramData\chocolatey", AdviceLevel.Uninstall, "Chocolatey 包管理器和它安装的软件", "不要直接删除");
            R(@"C:\ProgramData\NVIDIA Corporation", AdviceLevel.Caution, "NVIDIA 驱动和 NVIDIA App 的共享数据", "不要整个删除；其中下载的驱动安装包可以在“建议清理”中清理");
            R(@"C:\ProgramData\NVIDIA Corporation\NVIDIA App\UpdateFramework\ota-artifacts", AdviceLevel.Clean, "NVIDIA App 下载的显卡驱动安装包", "驱动装好后这些安装包就不再需要，可以在“建议清理”中清理");
            R(@"C:\ProgramData\NVIDIA Corporation\Downloader", AdviceLevel.Clean, "NVIDIA 下载的显卡驱动安装包", "驱动装好后可以在“建议清理”中清理");

            // ---------------------------------------------------------------
            // 用户目录
            // ---------------------------------------------------------------
            C(@"C:\Users", AdviceLevel.Caution, "所有用户的个人文件夹", "每个用户的桌面、文档、下载和软件数据都在这里",
              AdviceLevel.Caution, "用户“{0}”的个人文件夹", "这是另一个账户的文件；账户已删除且不需要其中的文件时可以删除");
            // Key leaves "C:\Users\Public" unchanged, because UserPrefix excludes Public, so this
            // literal rule can match it.
            R(@"C:\Users\Public", AdviceLevel.Caution, "公共文件夹：所有用户共享", "看看里面有没有需要的文件，大文件可以移到其他盘");
            // UserPrefix rewrites any account folder except the excluded names, so every "~" rule
            // applies to every user's profile, not only the current one. "C:\Users\Name" becomes
            // "~" and hits this container exactly.
            C(@"~", AdviceLevel.Caution, "你的用户文件夹：桌面、文档、下载和软件数据都在这里", "看看下面哪个文件夹最大，再对症处理",
              AdviceLevel.Unknown, "用户文件夹中的“{0}”", "可能是某个软件（常见于开发工具）创建的；不确定用途时先不要删除");
            // Registered without child text, so unknown items directly under AppData fall to
            // Explain's container fallback.
            C(@"~\AppData", AdviceLevel.Caution, "软件的配置、缓存和数据（隐藏文件夹）", "不要整个删除；看看哪个软件占得最多，再到对应软件里清理缓存");
            C(@"~\AppData\Local", AdviceLevel.Caution, "软件存放在本机的数据和缓存", "不要整个删除；看看哪个软件占得最多",
              AdviceLevel.Caution, "“{0}”的数据或缓存", "对应的软件已经卸载的话可以删除；正在使用的话，到软件的设置里清理缓存");
            C(@"~\AppData\Roaming", AdviceLevel.Caution, "软件的配置和数据", "不要整个删除；看看哪个软件占得最多",
              AdviceLevel.Caution, "“{0}”的配置和数据", "对应的软件已经卸载的话可以删除；正在使用的话不要删除，可能丢失设置或聊天记录");
            C(@"~\AppData\LocalLow", AdviceLevel.Caution, "低权限程序（多为游戏、浏览器插件）的数据", "不要整个删除",
              AdviceLevel.Caution, "“{0}”的数据（多为游戏）", "对应的游戏或软件已经卸载的话可以删除");
            // Explain excludes this subtree from its AppData user-data test, so folders here can
            // still report the apps installed in them.
            C(@"~\AppData\Local\Programs", AdviceLevel.Keep, "安装在用户目录中的软件（如 VS Code、钉钉等）", "不要直接删除；不用的软件请在轻卸里卸载",
              AdviceLevel.Caution, "“{0}”：某个软件的安装目录（不在已安装列表中）", "可能是已卸载软件留下的残留；确认不再使用后可以删除");
            // A plain rule, not a container: anything under it that no deeper rule covers gets
            // this same text, and no app guessing is done.
            R(@"~\AppData\Local\Microsoft", AdviceLevel.Caution, "Windows 和微软软件（Edge、OneDrive、Office、Teams 等）的数据", "不要整个删除，里面有系统需要的数据；点“查看”看看具体是哪个软件占得多");
            R(@"~\AppData\Roaming\Microsoft", AdviceLevel.Keep, "Windows 和微软软件的配置（开始菜单、Office 设置、系统凭据等）", "不要删除");
            R(@"~\AppData\Local\Microsoft\OneDrive", AdviceLevel.Uninstall, "OneDrive 程序", "不用 OneDrive 的话可以在“设置 → 应用”中卸载");
            R(@"~\AppData\Local\Microsoft\WinGet", AdviceLevel.Caution, "winget 包管理器安装的软件和缓存", "不用的软件用 winget uninstall 卸载");
            R(@"~\AppData\Local\Microsoft\Windows\Burn", AdviceLevel.Clean, "光盘刻录的临时文件", "可以删除");
            R(@"~\AppData\Local\Temp", AdviceLevel.Clean, "临时文件：软件运行和安装时产生的临时数据", "可以放心清理（正在使用的文件会自动跳过）");
            R(@"~\AppData\Local\CrashDumps", AdviceLevel.Clean, "程序崩溃时生成的转储文件", "可以删除");
            R(@"~\AppData\Local\Microsoft\Windows\Explorer", AdviceLevel.Clean, "缩略图和图标缓存", "可以清理，会自动重新生成");
            R(@"~\AppData\Local\Microsoft\Windows\INetCache", AdviceLevel.Clean, "系统网络缓存", "可以清理");
            R(@"~\AppData\Local\Microsoft\Windows\WER", AdviceLevel.Clean, "程序错误报告", "可以清理");
            R(@"~\AppData\Local\D3DSCache", AdviceLevel.Clean, "DirectX 着色器缓存", "可以清理，游戏首次运行时会重新生成（可能短暂卡顿）");
            R(@"~\AppData\Local\NVIDIA\DXCache", AdviceLevel.Clean, "NVIDIA 显卡着色器缓存", "可以清理，会自动重新生成");
            R(@"~\AppData\Local\NVIDIA\GLCache", AdviceLevel.Clean, "NVIDIA 显卡着色器缓存", "可以清理，会自动重新生成");
            R(@"~\AppData\Local\AMD\DxCache", AdviceLevel.Clean, "AMD 显卡着色器缓存", "可以清理，会自动重新生成");
            R(@"~\AppData\Local\Packages", AdviceLevel.Keep, "微软商店应用的数据", "不要整个删除；在“设置 → 应用”中可以重置或卸载单个应用");
            // The wildcard covers any package folder whose name starts with that prefix, whatever
            // suffix it carries.
            R(@"~\AppData\Local\Packages\CanonicalGroupLimited*", AdviceLevel.Move, "WSL（Linux 子系统）的虚拟磁盘", "不要直接删除。可以用 wsl --export / --import 把它迁移到其他盘，或用 wsl --unregister 删除不用的发行版");
            R(@"~\AppData\Local\Packages\MicrosoftWindows.Client.WebExperience*", AdviceLevel.Keep, "Windows 小组件", "不要删除");

            // 浏览器
            R(@"~\AppData\Local\Microsoft\Edge\User Data", AdviceLevel.Caution, "Edge 浏览器的数据：缓存、历史记录、登录状态和收藏夹", "不要整个删除，会丢失收藏夹和登录状态；缓存可以在“建议清理”中单独清理");
            R(@"~\AppData\Local\Google\Chrome\User Data", AdviceLevel.Caution, "Chrome 浏览器的数据：缓存、历史记录、登录状态和书签", "不要整个删除，会丢失书签和登录状态；缓存可以在“建议清理”中单独清理");
            R(@"~\AppData\Local\Google\Chrome\User Data\OptGuideOnDeviceModel", AdviceLevel.Caution, "Chrome 内置的本地 AI 模型（Gemini Nano）", "可以删除，但 Chrome 可能会重新下载；不需要的话先在 chrome://flags 中关闭“Enables optimization guide on device”再删除");
            R(@"~\AppData\Local\Microsoft\Edge\User Data\EdgeLLMOnDeviceModel", AdviceLevel.Caution, "Edge 内置的本地 AI 模型", "可以删除，但 Edge 可能会重新下载");
            // Registers 25 rules: 5 browser roots times 5 cache folders. The "*" stands for any
            // profile folder name. These rules are longer than the "User Data" rules, so caches
            // inside a profile are rated Clean.
            foreach (var browser in new[] { @"Microsoft\Edge", @"Google\Chrome", @"BraveSoftware\Brave-Browser", @"360Chrome\Chrome", @"Tencent\QQBrowser" })
                foreach (var cache in new[] { "Cache", "Code Cache", "GPUCache", @"Service Worker\CacheStorage", @"Service Worker\ScriptCache" })
                    R(@"~\AppData\Local\" + browser + @"\User Data\*\" + cache, AdviceLevel.Clean, "浏览器缓存：浏览网页时保存的图片、脚本等", "可以放心清理，不会删除登录状态、密码和收藏夹");
            // The wildcard matches any profile folder name under Profiles.
            R(@"~\AppData\Local\Mozilla\Firefox\Profiles\*\cache2", AdviceLevel.Clean, "Firefox 浏览器缓存", "可以放心清理，不会删除登录状态和书签");

            // 聊天和常用软件
            R(@"~\Documents\WeChat Files", AdviceLevel.Move, "微信的聊天记录、图片、视频和文件", "不要直接删除。在微信“设置 → 文件管理 / 存储空间”中把保存位置改到其他盘，或清理不需要的聊天文件");
            R(@"~\Documents\xwechat_files", AdviceLevel.Move, "微信（4.0 版）的聊天记录、图片、视频和文件", "不要直接删除。在微信“设置 → 存储空间”中更改保存位置到其他盘，或清理不需要的聊天文件");
            R(@"~\AppData\Roaming\Tencent\WeChat", AdviceLevel.Caution, "微信的程序数据（小程序、插件和缓存）", "微信正在使用的话不要删除；退出微信后其中的缓存可以清理");
            R(@"~\Documents\Tencent Files", AdviceLevel.Move, "QQ 的聊天记录、图片和文件", "不要直接删除。在 QQ“设置 → 存储管理”中更改保存位置或清理缓存");
            R(@"~\AppData\Roaming\Tencent", AdviceLevel.Caution, "腾讯软件（QQ、微信等）的程序数据", "不要整个删除；在对应软件的设置里清理缓存");
            R(@"~\Documents\WXWork", AdviceLevel.Move, "企业微信的聊天文件", "在企业微信“设置 → 通用 → 文件存储位置”中改到其他盘");
            R(@"~\AppData\Roaming\DingTalk", AdviceLevel.Caution, "钉钉的数据和缓存", "在钉钉“设置 → 通用 → 清理缓存”中清理");
            R(@"~\AppData\Local\JianyingPro", AdviceLevel.Caution, "剪映的草稿和素材缓存", "在剪映“全局设置”中清理缓存，或把草稿位置改到其他盘");
            R(@"~\AppData\Local\Netease\CloudMusic", AdviceLevel.Caution, "网易云音乐的缓存和下载", "在网易云音乐“设置”中清理缓存或把下载位置改到其他盘");
            R(@"~\AppData\Roaming\Apple Computer\MobileSync\Backup", AdviceLevel.Move, "iPhone / iPad 的备份", "旧设备的备份可以在 iTunes / Apple 设备 中删除；需要保留的话复制到其他盘");
            R(@"~\Apple\MobileSync\Backup", AdviceLevel.Move, "iPhone / iPad 的备份", "旧设备的备份可以在 Apple 设备 / iTunes 中删除；需要保留的话复制到其他盘");
            R(@"~\AppData\Roaming\Adobe\Common\Media Cache Files", AdviceLevel.Clean, "Adobe 媒体缓存（Premiere、After Effects 生成）", "可以清理，打开项目时会重新生成");
            R(@"~\AppData\Roaming\Adobe\Common\Media Cache", AdviceLevel.Clean, "Adobe 媒体缓存数据库", "可以清理，打开项目时会重新生成");

            // 开发工具
            R(@"~\AppData\Roaming\Code\Cache", AdviceLevel.Clean, "VS Code 缓存", "可以清理");
            R(@"~\AppData\Roaming\Code\CachedData", AdviceLevel.Clean, "VS Code 缓存", "可以清理");
            R(@"~\AppData\Roaming\Code\User\workspaceStorage", AdviceLevel.Caution, "VS Code 各个项目的工作区数据", "旧项目的数据可以删除");
            R(@"~\AppData\Local\JetBrains", AdviceLevel.Caution, "JetBrains 开发工具的缓存和索引", "可以在 IDE 中“文件 → 清除缓存”，或删除旧版本对应的文件夹");
            R(@"~\AppData\Local\Docker", AdviceLevel.Caution, "Docker Desktop 的镜像和容器（WSL 虚拟磁盘）", "用 docker system prune 清理不用的镜像；可在 Docker“设置 → 资源”中把磁盘位置改到其他盘");
            R(@"~\AppData\Local\npm-cache", AdviceLevel.Clean, "npm 下载缓存", "可以清理，需要时会重新下载");
            R(@"~\AppData\Local\pip\Cache", AdviceLevel.Clean, "pip 下载缓存", "可以清理，需要时会重新下载");
            R(@"~\AppData\Local\Yarn\Cache", AdviceLevel.Clean, "Yarn 下载缓存", "可以清理，需要时会重新下载");
            R(@"~\AppData\Local\pnpm", AdviceLevel.Caution, "pnpm 包存储", "可用 pnpm store prune 清理不用的包");
            R(@"~\AppData\Local\Android\Sdk", AdviceLevel.Move, "Android SDK", "可以在 Android Studio 的 SDK 设置中把位置改到其他盘");
            // The leading dot is literal after escaping, so only the ".nuget" folder matches.
            R(@"~\.nuget\packages", AdviceLevel.Caution, "NuGet 包缓存（.NET 开发）", "可以删除，再次编译项目时会重新下载");
            R(@"~\.gradle", AdviceLevel.Caution, "Gradle 缓存（Android / Java 开发）", "其中的 caches 可以删除，会重新下载；可设置 GRADLE_USER_HOME 移到其他盘");
            R(@"~\.m2", AdviceLevel.Caution, "Maven 本地仓库（Java 开发）", "可以删除，会重新下载；也可以在 settings.xml 中改到其他盘");
            R(@"~\.android", AdviceLevel.Caution, "Android 模拟器和调试数据", "模拟器镜像很大，在 Android Studio 中删除不用的模拟器，或设置 ANDROID_AVD_HOME 移到其他盘");
            R(@"~\.cache", AdviceLevel.Caution, "开发工具的缓存（如 AI 模型、pip 等）", "大多可以清理，但模型缓存删除后需要重新下载");
            R(@"~\.cache\huggingface", AdviceLevel.Caution, "HuggingFace 下载的 AI 模型", "不用的模型可以删除；可设置 HF_HOME 把模型移到其他盘");
            R(@"~\.ollama", AdviceLevel.Move, "Ollama 下载的 AI 模型", "用 ollama rm 删除不用的模型，或设置 OLLAMA_MODELS 把模型移到其他盘");
            R(@"~\.bun", AdviceLevel.Caution, "Bun（JavaScript 运行时）和它的包缓存", @"其中 install\cache 可以清理，会重新下载");
            R(@"~\.npm", AdviceLevel.Clean, "npm 缓存", "可以清理，需要时会重新下载");
            R(@"~\.conda", AdviceLevel.Caution, "conda 的环境和配置", "不用的环境用 conda env remove 删除");
            R(@"~\.codex", AdviceLevel.Caution, "Codex（AI 编程工具）的程序、会话记录和缓存", "正在使用的话不要删除；会话记录可以在工具中清理");
            R(@"~\.claude", AdviceLevel.Caution, "Claude Code（AI 编程工具）的配置和会话记录", "正在使用的话不要删除");
            R(@"~\.cursor", AdviceLevel.Caution, "Cursor 编辑器的扩展和数据", "在 Cursor 中卸载不用的扩展");
            R(@"~\.ssh", AdviceLevel.Keep, "SSH 密钥和配置", "不要删除，否则无法登录服务器");
            R(@"~\.vscode\extensions", AdviceLevel.Caution, "VS Code 扩展", "在 VS Code 中卸载不用的扩展");
            R(@"~\.rustup", AdviceLevel.Uninstall, "Rust 工具链", "不用的工具链可以用 rustup toolchain uninstall 删除");
            R(@"~\.cargo", AdviceLevel.Caution, "Rust 的包缓存和工具", "其中 registry 文件夹可以清理，会重新下载");
            R(@"~\go\pkg", AdviceLevel.Caution, "Go 模块缓存", "可用 go clean -modcache 清理");
            R(@"~\anaconda3", AdviceLevel.Uninstall, "Anaconda Python 环境", "不用的话卸载；其中 pkgs 是安装包缓存，可用 conda clean --all 清理");
            R(@"~\miniconda3", AdviceLevel.Uninstall, "Miniconda Python 环境", "其中 pkgs 是安装包缓存，可用 conda clean --all 清理");
            // Longer than the anaconda3 rule, so this subfolder is rated Clean while the install
            // itself stays Uninstall.
            R(@"~\anaconda3\pkgs", AdviceLevel.Clean, "conda 安装包缓存", "可用 conda clean --all 清理");
            R(@"~\miniconda3\pkgs", AdviceLevel.Clean, "conda 安装包缓存", "可用 conda clean --all 清理");
            R(@"~\anaconda3\envs", AdviceLevel.Caution, "conda 虚拟环境", "不用的环境用 conda env remove 删除");
            R(@"~\miniconda3\envs", AdviceLevel.Caution, "conda 虚拟环境", "不用的环境用 conda env remove 删除");

            // 个人文件夹
            C(@"~\Desktop", AdviceLevel.Move, "桌面：放在桌面上的文件都在 C 盘", "大文件建议移到其他盘；也可以右键“桌面”文件夹 → 属性 → 位置，整体迁移到其他盘",
              AdviceLevel.Move, "桌面上的“{0}”", "这是你放在桌面的文件，建议移到其他盘，不要随意删除");
            // Files under Documents with a known extension are answered by the extension table
            // first. Other items get the Move child text.
            C(@"~\Documents", AdviceLevel.Move, "文档：很多软件默认把文件保存在这里", "大文件建议移到其他盘；也可以右键“文档”文件夹 → 属性 → 位置，整体迁移",
              AdviceLevel.Move, "文档中的“{0}”", "可能是你的文件，也可能是某个软件保存的数据；确认后再移动或删除");
            C(@"~\Downloads", AdviceLevel.Move, "下载：浏览器和软件下载的文件", "装好的安装包、解压过的压缩包可以删除；也可以把下载文件夹迁移到其他盘",
              AdviceLevel.Move, "下载的“{0}”", "确认不再需要后可以删除，需要保留的话移到其他盘");
            C(@"~\Pictures", AdviceLevel.Move, "图片", "建议移到其他盘，或右键“图片”文件夹 → 属性 → 位置，整体迁移",
              AdviceLevel.Move, "图片中的“{0}”", "建议移到其他盘");
            C(@"~\Videos", AdviceLevel.Move, "视频（录屏、剪辑等默认保存在这里）", "建议移到其他盘，或右键“视频”文件夹 → 属性 → 位置，整体迁移",
              AdviceLevel.Move, "视频中的“{0}”", "建议移到其他盘");
            C(@"~\Music", AdviceLevel.Move, "音乐", "建议移到其他盘",
              AdviceLevel.Move, "音乐中的“{0}”", "建议移到其他盘");
            // The wildcard matches any top-level profile folder whose name starts with "OneDrive".
            // Personal uses a matching pattern for PersonalOnly extensions.
            C(@"~\OneDrive*", AdviceLevel.Move, "OneDrive 同步的文件", "可以在 OneDrive 设置中开启“按需文件”，文件只在用到时下载",
              AdviceLevel.Move, "OneDrive 中的“{0}”", "可以右键选择“释放空间”，只保留在云端");

            // ---------------------------------------------------------------
            // 扩展名
            // ---------------------------------------------------------------
            E("iso img esd wim", AdviceLevel.Caution, "系统或软件的镜像文件", "安装完成后一般就不需要了，可以删除或移到其他盘");
            // Path.GetExtension gives only the last part, so "a.tar.gz" is looked up as ".gz".
            E("zip rar 7z tar gz tgz bz2 xz", AdviceLevel.Caution, "压缩包", "解压过、不再需要的话可以删除，需要保留的话移到其他盘");
            // PersonalOnly: outside personal folders or the public folder these files skip the
            // extension branch and are judged by owner or location.
            E("exe msi msix appx", AdviceLevel.Caution, "安装程序", "如果是已经装好的软件的安装包，可以删除", true);
            E("mp4 mkv mov avi flv wmv m4v ts webm", AdviceLevel.Move, "视频文件", "建议移到其他盘");
            E("mp3 flac wav ape m4a aac", AdviceLevel.Move, "音频文件", "建议移到其他盘");
            E("jpg jpeg png heic raw cr2 nef arw dng", AdviceLevel.Move, "图片 / 照片", "建议移到其他盘");
            E("psd psb ai aep prproj blend", AdviceLevel.Move, "设计 / 剪辑工程文件", "建议移到其他盘");
            E("vhd vhdx vmdk vdi qcow2", AdviceLevel.Caution, "虚拟磁盘（虚拟机、WSL 或 Docker）", "正在使用的虚拟机不要删除；可以在对应软件中迁移到其他盘");
            E("dmp mdmp hdmp", AdviceLevel.Clean, "程序崩溃转储", "不需要排查问题的话可以删除");
            E("log etl", AdviceLevel.Caution, "日志文件", "一般可以删除；正在运行的程序的日志可能删不掉");
            E("tmp temp", AdviceLevel.Clean, "临时文件", "一般可以删除");
            E("bak old", AdviceLevel.Caution, "备份文件", "确认不再需要后可以删除");
            // Keep-level extensions are not turned into ownership advice even inside an app's
            // directory.
            E("pst ost", AdviceLevel.Keep, "Outlook 邮件数据", "不要删除；可以在 Outlook 中归档或迁移到其他盘");
            E("gguf safetensors ckpt pth onnx", AdviceLevel.Move, "AI 模型文件", "不用的模型可以删除，需要的话移到其他盘");
            E("apk ipa", AdviceLevel.Caution, "手机安装包", "装好后可以删除", true);
            // Files with these extensions inside a known app directory get ownership advice;
            // elsewhere they get this text.
            E("pak bundle assets vpk ucas utoc", AdviceLevel.Uninstall, "游戏资源文件", "属于某个游戏；不玩的话卸载游戏");
            E("db sqlite edb", AdviceLevel.Caution, "软件的数据库文件", "通常保存着软件的重要数据，不要单独删除");
        }

        // ---------------------------------------------------------------
        // 已安装软件的目录 → 把“等着删”的文件夹直接指给它的主人
        // ---------------------------------------------------------------

        /// 一次性建立反查表：安装目录、图标所在目录、卸载程序所在目录 → 软件。
        static List<(string Dir, InstalledApp App)> owners = new List<(string, InstalledApp)>();

        /// <summary>
        /// Replaces both owners and allApps on every call; apps is enumerated twice, once for
        /// directories and once by ToList.
        /// </summary>
        public static void SetApps(IEnumerable<InstalledApp> apps)
        {
            // Collects candidate directories before sorting, so owners is swapped in as one
            // finished list.
            var list = new List<(string Dir, InstalledApp App)>();
            // Up to three candidates per app: the cleaned InstallLocation, the folder of the
            // parsed DisplayIcon file, and the folder of the uninstaller executable. The
            // uninstaller counts only when UninstallString does not contain "msiexec" and
            // SplitCommand succeeds. A null UninstallString makes the lifted "< 0" comparison
            // false, so it adds nothing.
            foreach (var a in apps)
            {
                // 三个来源：安装目录本身、图标所在目录、卸载程序所在目录（msiexec 卸载的不算）
                foreach (var d in new[] { PathUtil.Clean(a.InstallLocation),
                                          DirOf(PathUtil.ParseIconLocation(a.DisplayIcon, out _)),
                                          DirOf(a.UninstallString?.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) < 0
                                                    && PathUtil.SplitCommand(a.UninstallString, out var uf, out _) ? uf : null) })
                {
                    // Null and paths of 3 characters or fewer (drive roots like "C:\") are
                    // dropped. So are install roots and generic directories. Duplicate directories
                    // from different apps are all kept, and OwnerOf returns the first one after
                    // sorting.
                    if (d?.Length > 3 && !SafetyGuard.IsInstallRoot(d) && !IsGenericDir(d))
                        list.Add((d, a));
                }
            }
            // 最长匹配优先：更深的目录先于它的上级被认领
            owners = list.OrderByDescending(x => x.Dir.Length).ToList();

            // GuessApps searches this list by name and publisher; it is independent of which
            // directories passed the filter above.
            allApps = apps.ToList();
        }

        /// <summary>
        /// Returns the cleaned parent folder of a file path, or null when the input cleans to null.
        /// </summary>
        static string DirOf(string file)
        {
            file = PathUtil.Clean(file);
            return file == null ? null : PathUtil.Clean(Path.GetDirectoryName(file));
        }

        /// 归属用的目录本身不应来自大家都可能共用的上层，例如 Program Files、AppData\Local、
        /// Common Files，或应用自己也使用的通用数据目录，否则其他目录会被误判成该软件的残留。
        static bool IsGenericDir(string dir)
        {
            // A directory counts as generic when SafetyGuard protects it, or when a rule hits it
            // exactly and is a container or Keep level.
            if (SafetyGuard.IsProtectedPath(dir)) return true;
            bool exact;
            // Example: "C:\Users\Me\AppData\Local" keys to "~\AppData\Local", an exact container
            // hit, so it is generic. "C:\Program Files\Foo" matches the Program Files container
            // only partly, so it is not generic.
            var r = Best(Key(dir), out exact);
            return r != null && exact && (r.Container || r.Level == AdviceLevel.Keep);
        }

        /// 用与规则表一致的形式（~）做键，去掉用户名，方便比对
        static string Key(string path)
        {
            // Falls back to the raw path when Clean returns null, so Key never returns null for
            // non-null input.
            path = PathUtil.Clean(path) ?? path;
            // Example: "D:" becomes "D:\". Best trims trailing backslashes when testing for an
            // exact hit, so the root container still counts as exact.
            if (path.Length == 2 && path[1] == ':') path += @"\";   // 盘符要带反斜杠，否则永远匹配不上
            // Replaces at most one prefix: "C:\Users\Alice\Downloads\a.zip" becomes
            // "~\Downloads\a.zip". "C:\Users\Public\x" is left unchanged.
            return UserPrefix.Replace(path, "~", 1);
        }

        /// 匹配长度最长的规则胜出（与“最长匹配优先”的路由同理）；
        /// 精确命中用于区分“这个文件夹本身”（如 WeChat Files）和比它更深的内容（如文件缓存）
        static Rule Best(string key, out bool exact)
        {
            // Linear scan over every rule; no match returns null with exact false.
            Rule best = null; int bestLen = -1;
            exact = false;
            foreach (var r in Rules)
            {
                var m = r.Re.Match(key);
                // Exact means the match covers the whole key apart from trailing backslashes. For
                // "~\Documents\Sub\x" the Documents rule matches 11 of 17 characters, so exact is
                // false.
                if (m.Success && m.Length > bestLen) { best = r; bestLen = m.Length; exact = m.Length >= key.TrimEnd('\\').Length; }
            }
            return best;
        }

        /// 规则之后的下一级名字（用户数据都是按软件名分的文件夹）
        static string NextSegment(Rule r, string key)
        {
            // Re-runs the regex to find where the rule's match ends in the key.
            var m = r.Re.Match(key);
            // Example: rule "~\AppData\Roaming" on key "~\AppData\Roaming\Foo\Bar" leaves rest
            // "Foo\Bar".
            var rest = key.Substring(m.Length).TrimStart('\\');
            int i = rest.IndexOf('\\');
            // Returns the first segment, "Foo" in that example, or the whole rest when it has no
            // further backslash.
            return i < 0 ? rest : rest.Substring(0, i);
        }

        /// <summary>
        /// Filled by SetApps; empty until then, so GuessApps finds nothing before that call.
        /// </summary>
        static List<InstalledApp> allApps = new List<InstalledApp>();

        /// <summary>
        /// The order of the checks below sets priority: a rule answer beats the extension, the
        /// extension beats ownership for files, and ownership beats the container child text.
        /// </summary>
        public static DiskAdvice Explain(string path, bool isDir)
        {
            // All later rule lookups and prefix tests use this "~" form, while ownership lookups
            // use the original path.
            string key = Key(path);

            // 以最长的匹配规则为准；容器只有精确命中时才用它自己的说明
            bool exact;
            // Best also records whether the winning rule hits the key exactly.
            var best = Best(key, out exact);
            // A plain rule answers for its path and everything under it. A container answers only
            // for itself. For example, "~\Downloads" gets the Downloads text, but
            // "~\Downloads\x.iso" goes on to the extension table.
            if (best != null && (!best.Container || exact))
                return new DiskAdvice { Level = best.Level, What = best.What, Advice = best.Advice, Action = best.Action };

            // 文件：按扩展名（垃圾文件 / 压缩包 / 手机安装包在任何位置都一样）
            if (!isDir && Extensions.TryGetValue(Path.GetExtension(path), out var e) && (!e.PersonalOnly || Personal.IsMatch(key)))
            {
                // A recognised file inside a known app directory is reported as that app's
                // leftover rather than by its extension.
                var app = OwnerOf(path);
                // Keep-level extensions keep their own advice even when owned, so their Keep level
                // survives.
                return app != null && e.Level != AdviceLevel.Keep
                    ? Owned(app, path, false)    // 某个软件自己留下的 .log / .tmp / .dmp → 说“这是 XX 的残留”
                    : new DiskAdvice { Level = e.Level, What = e.What, Advice = e.Advice };
            }

            // 已安装软件的目录 → 直接指出是谁的
            var owner = OwnerOf(path);
            // Directories, and files with unknown extensions, inside an app's directory are
            // reported as that app's.
            if (owner != null) return Owned(owner, path, isDir);

            // AppData content counts as user data except under "~\AppData\Local\Programs\". The
            // trailing backslashes mean the folders themselves do not count.
            bool userData = key.StartsWith(@"~\AppData\", StringComparison.OrdinalIgnoreCase)
                            && !key.StartsWith(@"~\AppData\Local\Programs\", StringComparison.OrdinalIgnoreCase);
            // Only folders outside user data are checked for software installed beneath them.
            if (isDir && !userData)
            {
                // 文件夹里装有软件（AppData 中的用户数据除外）→ 指出装的是哪些软件
                var cleanPath = PathUtil.Clean(path);
                // Finds every owner directory at or below this folder. Distinct and Take(3) keep
                // at most three apps, enough to know whether more than two exist.
                var apps = owners.Where(o => PathUtil.IsSameOrUnder(o.Dir, cleanPath))
                                  .Select(o => o.App).Distinct().Take(3).ToList();
                // No installed app lies beneath this folder, so it falls through to the container
                // text.
                if (apps.Count > 0)
                {
                    // At most two names are shown. A third app adds " 等"; for example, apps A, B
                    // and C give "“A”、“B” 等".
                    var who = string.Join("、", apps.Take(2).Select(a => $"“{Display(a)}”")) + (apps.Count > 2 ? " 等" : "");
                    // Owner and the "uninstall" action are set only when exactly one app was
                    // found, so the caller has a single target.
                    return new DiskAdvice
                    {
                        Level = AdviceLevel.Uninstall,
                        Owner = apps.Count == 1 ? apps[0] : null,
                        Action = apps.Count == 1 ? "uninstall" : null,
                        What = $"“{Path.GetFileName(cleanPath)}”文件夹，装有 {who}",
                        Advice = "不要直接删除文件夹；不再使用的软件请在轻卸里卸载",
                    };
                }
            }

            // 容器里的子项：名字没出现在任何已装软件里 → 告诉用户“这多半是卸载留下的，可以清”
            if (best != null && best.ChildWhat != null)
            {
                // The folder name directly under the container, used in the child text and for
                // guessing.
                string name = NextSegment(best, key);
                // ChildWhat and ChildAdvice contain "{0}", which takes that name.
                var advice = new DiskAdvice { Level = best.ChildLevel, What = string.Format(best.ChildWhat, name), Advice = string.Format(best.ChildAdvice, name) };
                // 这堆“不认识的名字”里常混着软件在用的文件夹（没装注册项、或被改过名的产品）——
                // 只有这个容器计入“建议清理”时才值得提示；指出来就能顺手把它安排了
                var guess = best.ChildLevel == AdviceLevel.Caution ? GuessApps(name) : new List<InstalledApp>();
                // Guessing runs only for Caution-level children; containers whose children are
                // Unknown or Move get none.
                if (guess.Count > 0)
                {
                    // At most two guessed names, both joined into the text.
                    var who = string.Join("、", guess.Select(a => $"“{Display(a)}”"));
                    advice.What += "，可能来自 " + who;
                    advice.Advice = $"不再使用 {who} 的话，在轻卸中卸载它，会一起清理这些数据；正在使用的话，到软件的设置里清理缓存";
                    // Owner and the uninstall action are set only for a single guess, matching the
                    // installed-folder branch above.
                    if (guess.Count == 1) { advice.Owner = guess[0]; advice.Action = "uninstall"; }
                }
                // Returned whether or not a guess was added.
                return advice;
            }

            // 容器中没有单独说明的下级内容
            if (best != null)
                return new DiskAdvice { Level = best.Level == AdviceLevel.Move ? AdviceLevel.Large : AdviceLevel.Unknown, What = best.What, Advice = best.Advice };

            // Reached only when no rule matched the key at all. The branch just above handles a
            // matched container without child text; it returns Large for Move containers and
            // Unknown otherwise, but keeps the container's text.
            return new DiskAdvice
            {
                Level = AdviceLevel.Unknown,
                What = isDir ? "不在常见位置的文件夹，可能是某个软件或你自己创建的" : "不在常见位置的文件",
                Advice = "不确定用途时先不要删除；可以打开看看里面是什么，或搜索它的名字确认",
            };
        }

        /// 对已安装软件目录里的文件：指出是谁留下的，建议通过卸载处理
        static DiskAdvice Owned(InstalledApp app, string path, bool isDir) => new DiskAdvice
        {
            Level = AdviceLevel.Uninstall,
            Owner = app, Action = "uninstall",
            What = $"“{Display(app)}”的{(isDir ? "安装文件夹" : "程序文件")}",
            Advice = $"不要直接删除。不再使用“{Display(app)}”的话，在轻卸中卸载它，会把残留一起清理干净",
        };

        /// 面向用户的名字：整理过的产品名，整理后太短时用原名
        static string Display(InstalledApp a)
        {
            // Prefers the cleaned product name for display.
            var n = Keywords.CleanProductName(a.Name);
            // If cleaning leaves fewer than 2 characters, the raw Name is shown instead.
            return n.Length >= 2 ? n : a.Name;
        }

        /// 看不出是谁的文件夹：名字本身像软件名的，找出名称或发布者以这个词开头的已安装软件，最多两个
        static List<InstalledApp> GuessApps(string folder)
        {
            // For example, a folder named "Foo Bar" is compared as "foobar" against the normalized
            // Name and Publisher of each app.
            string f = NormalizeName(folder);
            // Names shorter than 3 characters after NormalizeName, names in Keywords.GenericDirNames, and
            // "microsoft" / "windows" produce no guess. These would match many unrelated apps.
            if (f.Length < 3 || Keywords.GenericDirNames.Contains(folder) || f == "microsoft" || f == "windows")
                return new List<InstalledApp>();
            // 要求以这个词开头，而不是只要含有这个词，避免一个常见词匹配到一串无关软件
            return allApps.Where(a => NormalizeName(a.Publisher).StartsWith(f) || NormalizeName(a.Name).StartsWith(f))
                          .GroupBy(a => a.Name).Select(g => g.First())
                          .OrderByDescending(a => a.SizeBytes).Take(2).ToList();
        }

        /// <summary>
        /// Finds the installed app whose registered directory holds the path, or null.
        /// </summary>
        public static InstalledApp OwnerOf(string path)
        {
            // A path that cleans to null has no owner.
            path = PathUtil.Clean(path); if (path == null) return null;
            // owners is sorted longest first, so the deepest matching directory wins. With "…\Foo"
            // owned by A and "…\Foo\Plugins" by B, a file in Plugins returns B.
            foreach (var (dir, app) in owners)
                if (PathUtil.IsSameOrUnder(path, dir)) return app;
            // No owner, including before SetApps has run.
            return null;
        }

        /// 清理前的最后检查：保留级、卸载级，以及受保护位置、盘符根下和系统、软件目录中的项目一律不删
        public static bool CanRemove(string path, DiskAdvice advice)
        {
            // Keep and Uninstall advice are never removable, whatever the path.
            if (advice.Level == AdviceLevel.Keep || advice.Level == AdviceLevel.Uninstall) return false;
            // The advice alone does not decide; the path checks below also apply.
            path = PathUtil.Clean(path);
            // Null or protected paths are refused.
            if (path == null || SafetyGuard.IsProtectedPath(path)) return false;
            // The parent folder decides the drive-root check below.
            var dir = Path.GetDirectoryName(path);
            // Items directly in a drive root are refused. "C:\DumpStack.log" has parent "C:\" of
            // length 3, so it is refused despite its Clean level.
            if (dir == null || dir.Length <= 3) return false;
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                         Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                         Environment.GetFolderPath(Environment.SpecialFolder.Windows) })
                if (!string.IsNullOrEmpty(root) && PathUtil.IsSameOrUnder(path, root)) return false;
            // Reached only when every check passed. Items under Windows, ProgramData or Program
            // Files are refused above, even Clean ones such as "C:\Windows\Temp".
            return true;
        }

        // ---------------------------------------------------------------
        /// 名字比较用：去掉空格、逗号和句点，再转成小写
        internal static string NormalizeName(string s) => (s ?? "").Replace(" ", "").Replace(",", "").Replace(".", "").ToLowerInvariant();
    }
}
