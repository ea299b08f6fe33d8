#!/bin/sh
# Sample data for running AlroZo on a machine without Windows: a small "C:" drive in the folder $1
# (Program Files, ProgramData, a user profile with AppData, Windows\Temp, Prefetch, scheduled tasks,
# hiberfil.sys, pagefile.sys, junk and a big file) and the registry entries Windows would hold for a few
# sample programs, written through Microsoft.Win32.Registry (Mono's file-based registry) by a small C#
# program compiled with mcs.
# The sample programs' uninstallers are stand-in scripts: each removes its program's folder and uninstall
# key and leaves data folders and Software keys behind, as real uninstallers do.
# The registry goes where stubs/start.sh points Mono: HKCU under $1/home (HOME), HKLM and HKCR under
# $1/registry (MONO_REGISTRY_PATH).
set -e
[ -n "$1" ] || { echo "usage: $0 <run folder>" >&2; exit 2; }
mkdir -p "$1"
R=$(cd "$1" && pwd)
export HOME=$R/home MONO_REGISTRY_PATH=$R/registry
C=$R/C
PF="$C/Program Files" PF86="$C/Program Files (x86)" PD=$C/ProgramData U=$C/Users/user
LOCAL=$U/AppData/Local ROAMING=$U/AppData/Roaming WIN=$C/Windows
export C PF PF86 PD U LOCAL ROAMING WIN
mkdir -p "$HOME" "$MONO_REGISTRY_PATH" "$PF/Common Files" "$PD/Microsoft/Windows/Start Menu/Programs" "$U/Desktop" "$U/Documents" \
  "$LOCAL/Temp" "$ROAMING/Microsoft/Windows/Start Menu/Programs" "$WIN/Temp" "$WIN/Prefetch" "$WIN/System32/Tasks"

junk() { mkdir -p "$(dirname "$1")"; head -c "$2" /dev/urandom > "$1"; }     # a file of $2 bytes
big() { mkdir -p "$(dirname "$1")"; truncate -s "$2" "$1"; }                  # a large (sparse) file

# A stand-in uninstaller: $1 the script, $2 the uninstall key's folder in Mono's registry files
# (under $MONO_REGISTRY_PATH or $HOME/.mono/registry as the key's hive says, expanded when it runs), $3 the
# installer that made it (an uninstaller's type decides its silent switch: Inno Setup, Nullsoft).
uninstaller() {
  mkdir -p "$(dirname "$1")"
  cat > "$1" <<EOF
#!/bin/sh
# Stand-in for the uninstaller of a sample program$3 (seeded by stubs/seed.sh).
# It removes the program's own folder and its uninstall key, and leaves the data folders and the
# Software key behind, as real uninstallers do.
echo "\$(date '+%F %T') \$0 \$*" >> "\${ALROZO_STUB_LOG:-\$HOME/alrozo-stubs.log}"
rm -rf "\$(dirname "\$0")" "$2"
EOF
  chmod +x "$1"
}
KEYS='software/microsoft/windows/currentversion/uninstall'

# ---- 示例看图 SampleViewer: normal program with an uninstaller, data folders, a Software key, a task
SV="$PF/SampleSoft/SampleViewer"
junk "$SV/SampleViewer.exe" 900000; junk "$SV/plugins/raw.dll" 300000; junk "$SV/updater.exe" 80000
uninstaller "$SV/uninst.exe" "\$MONO_REGISTRY_PATH/LocalMachine/$KEYS/sampleviewer"
junk "$ROAMING/SampleSoft/SampleViewer/settings.ini" 2000
junk "$LOCAL/SampleSoft/SampleViewer/cache/thumbs.db" 3500000
junk "$PD/SampleSoft/SampleViewer/license.dat" 600
mkdir -p "$WIN/System32/Tasks/SampleSoft"
cat > "$WIN/System32/Tasks/SampleSoft/SampleViewer Update" <<EOF
<?xml version="1.0" encoding="UTF-8"?>
<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <Actions Context="Author"><Exec><Command>$SV/updater.exe</Command><Arguments>/check</Arguments></Exec></Actions>
</Task>
EOF

# ---- 快速笔记 QuickNote: per-user (HKCU) Inno Setup install with a quiet uninstall string, a Run entry
QN="$LOCAL/Programs/QuickNote"
junk "$QN/QuickNote.exe" 1200000; junk "$QN/lang/zh-CN.ini" 4000
uninstaller "$QN/unins000.exe" "\$HOME/.mono/registry/CurrentUser/$KEYS/quicknote_is1" ", made with Inno Setup"
junk "$ROAMING/QuickNote/notes.db" 250000

# ---- 示例压缩 SampleZip: 32-bit program (WOW6432Node), NSIS uninstaller (silent with /S), large
SZ="$PF86/SampleZip"
junk "$SZ/SampleZip.exe" 700000; big "$SZ/formats/codecs.pak" 600M
uninstaller "$SZ/Uninstall.exe" "\$MONO_REGISTRY_PATH/LocalMachine/software/wow6432node/microsoft/windows/currentversion/uninstall/samplezip" ", made with Nullsoft Install System"
junk "$ROAMING/ZipWorks/SampleZip/config.xml" 1500

# ---- 旧版播放器 OldPlayer: the uninstaller is gone (forced removal), a service in its folder
OP="$PF/OldPlayer"
junk "$OP/OldPlayer.exe" 1500000; junk "$OP/OldPlayerSvc.exe" 200000; junk "$OP/skins/default.skin" 400000
junk "$PD/OldPlayer/media.db" 800000

# ---- 已删除的工具 GoneTool: orphan entry, nothing of it exists any more

# ---- C drive: temp junk, update downloads, crash dumps, thumbnail cache, recycle bin, system files, big file
for i in 1 2 3 4 5; do junk "$LOCAL/Temp/~tmp$i.tmp" $((i * 300000)); done
junk "$LOCAL/Temp/SampleSetup/setup.log" 40000
junk "$WIN/Temp/MpCmdRun.log" 120000; junk "$WIN/Temp/DMI4B2C.tmp" 900000
big "$WIN/SoftwareDistribution/Download/9f3c2a/windows10.0-kb5034441-x64.cab" 310M
junk "$LOCAL/Microsoft/Windows/Explorer/thumbcache_256.db" 5000000
big "$LOCAL/CrashDumps/SampleViewer.exe.4812.dmp" 120M
junk "$LOCAL/Microsoft/Edge/User Data/Default/Cache/Cache_Data/data_1" 2500000
junk "$C/\$Recycle.Bin/S-1-5-21-1000/\$RZ81KQ3.txt" 50000
big "$C/hiberfil.sys" 3200M; big "$C/pagefile.sys" 2048M
big "$U/Downloads/系统备份.zip" 1400M
junk "$U/Documents/报告.docx" 90000
junk "$WIN/System32/drivers/etc/hosts" 800

# ---- Prefetch: when each program last ran (file time = last run)
junk "$WIN/Prefetch/SAMPLEVIEWER.EXE-3F2A1B0C.pf" 20000; touch -d '200 days ago' "$WIN/Prefetch/SAMPLEVIEWER.EXE-3F2A1B0C.pf"
junk "$WIN/Prefetch/SAMPLEZIP.EXE-77D0E21A.pf" 20000; touch -d '3 days ago' "$WIN/Prefetch/SAMPLEZIP.EXE-77D0E21A.pf"
junk "$WIN/Prefetch/QUICKNOTE.EXE-0B9C4E55.pf" 20000

# ---- registry
cat > "$R/seed.cs" <<'EOF'
using System;
using Microsoft.Win32;

static class Seed
{
    static string E(string n) => Environment.GetEnvironmentVariable(n);
    static string Q(string p) => "\"" + p + "\"";
    static string Ago(int days) => DateTime.Now.AddDays(-days).ToString("yyyyMMdd");
    static readonly RegistryKey HKLM = Registry.LocalMachine, HKCU = Registry.CurrentUser, HKCR = Registry.ClassesRoot;
    const string Un = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    const string Exts = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\";

    static void Set(RegistryKey root, string path, params object[] kv)
    {
        using (var k = root.CreateSubKey(path))
            for (int i = 0; i < kv.Length; i += 2)
            {
                if (kv[i + 1] is int) k.SetValue((string)kv[i], kv[i + 1], RegistryValueKind.DWord);
                else k.SetValue((string)kv[i], kv[i + 1]);
            }
    }

    // A default program: the extension's class, its open command, and the user's choice.
    static void Assoc(string ext, string progId, string type, string exe)
    {
        Set(HKCR, ext, "", progId);
        Set(HKCR, progId, "", type);
        Set(HKCR, progId + @"\shell\open\command", "", Q(exe) + " \"%1\"");
        Set(HKCU, Exts + ext + @"\UserChoice", "ProgId", progId);
    }

    // A shortcut (.lnk, Shell Link format) to a local file: header plus a LinkInfo with the Unicode path.
    static void Lnk(string file, string target)
    {
        var u = System.Text.Encoding.Unicode;
        byte[] path = u.GetBytes(target + "\0"), none = u.GetBytes("\0");
        var m = new System.IO.MemoryStream();
        var w = new System.IO.BinaryWriter(m);
        w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x2 | 0x80); w.Write(0x20); w.Write(new byte[24]); w.Write(0); w.Write(0); w.Write(1); w.Write(new byte[12]);
        int vol = 0x24, ansi = vol + 0x11, uni = ansi + 2;
        w.Write(uni + path.Length + none.Length); w.Write(0x24); w.Write(1); w.Write(vol); w.Write(ansi); w.Write(0); w.Write(ansi + 1);
        w.Write(uni); w.Write(uni + path.Length);
        w.Write(0x11); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);    // VolumeID: fixed drive, no label
        w.Write((byte)0); w.Write((byte)0); w.Write(path); w.Write(none);
        w.Write(0);                                                                // no extra data
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        System.IO.File.WriteAllBytes(file, m.ToArray());
    }

    static void Main()
    {
        string PF = E("PF"), PF86 = E("PF86"), LOCAL = E("LOCAL"), U = E("U");
        string sv = PF + "/SampleSoft/SampleViewer", qn = LOCAL + "/Programs/QuickNote", sz = PF86 + "/SampleZip", op = PF + "/OldPlayer";

        Set(HKLM, Un + "SampleViewer", "DisplayName", "示例看图", "DisplayVersion", "3.2.1", "Publisher", "SampleSoft",
            "InstallDate", "20240115", "InstallLocation", sv, "DisplayIcon", sv + "/SampleViewer.exe,0",
            "UninstallString", Q(sv + "/uninst.exe"), "EstimatedSize", 5230, "NoModify", 1);
        Set(HKCU, @"Software\SampleSoft\SampleViewer", "LastFolder", U + "/Pictures", "ZoomMode", 2);
        Set(HKCU, @"Software\SampleSoft\SampleViewer\Recent", "File1", U + "/Pictures/a.jpg");

        Set(HKCU, Un + "QuickNote_is1", "DisplayName", "快速笔记", "DisplayVersion", "5.0.2", "Publisher", "QuickNote Studio",
            "InstallDate", Ago(6), "InstallLocation", qn + "/", "DisplayIcon", qn + "/QuickNote.exe",
            "UninstallString", Q(qn + "/unins000.exe"), "QuietUninstallString", Q(qn + "/unins000.exe") + " /VERYSILENT /NORESTART",
            "EstimatedSize", 1840, "Inno Setup: App Path", qn);
        Set(HKCU, @"Software\QuickNote", "Theme", "dark", "SyncEnabled", 0);
        Set(HKCU, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "QuickNote", Q(qn + "/QuickNote.exe") + " /tray");

        Set(HKLM, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\SampleZip", "DisplayName", "示例压缩",
            "DisplayVersion", "9.1", "Publisher", "ZipWorks", "InstallDate", "20230601", "InstallLocation", sz,
            "DisplayIcon", sz + "/SampleZip.exe", "UninstallString", Q(sz + "/Uninstall.exe"), "EstimatedSize", 628000);
        Set(HKCU, @"Software\ZipWorks\SampleZip", "Level", 5);

        Set(HKLM, Un + "OldPlayer", "DisplayName", "旧版播放器", "DisplayVersion", "1.8.0", "Publisher", "OldMedia",
            "InstallDate", "20210310", "InstallLocation", op, "DisplayIcon", op + "/OldPlayer.exe",
            "UninstallString", Q(op + "/uninstall.exe"));
        Set(HKLM, @"SOFTWARE\OldMedia\OldPlayer", "InstallPath", op);
        Set(HKLM, @"SYSTEM\CurrentControlSet\Services\OldPlayerHelper", "DisplayName", "OldPlayer 媒体助手",
            "ImagePath", Q(op + "/OldPlayerSvc.exe"), "Start", 2, "Type", 16);

        Set(HKLM, Un + "GoneTool", "DisplayName", "已删除的工具", "DisplayVersion", "2.0", "Publisher", "GoneSoft",
            "InstallLocation", PF + "/GoneTool", "DisplayIcon", PF + "/GoneTool/GoneTool.exe",
            "UninstallString", Q(PF + "/GoneTool/unins000.exe"));

        // the machine: Windows 11 24H2 (its ProductName still says Windows 10) with .NET Framework 4.8
        Set(HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Windows 10 Pro", "DisplayVersion", "24H2",
            "CurrentBuild", "26100", "UBR", 2605);
        Set(HKLM, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Version", "4.8.04084");

        // hidden from the list, as Windows hides it: a system component
        Set(HKLM, Un + "SampleRuntime", "DisplayName", "示例运行库组件", "DisplayVersion", "1.0", "SystemComponent", 1);

        // default programs: .jpg/.png -> 示例看图, .zip -> 示例压缩, .mp3 -> 旧版播放器, .txt -> a program that is gone (broken)
        Assoc(".jpg", "SampleViewer.jpg", "JPEG 图片", sv + "/SampleViewer.exe");
        Assoc(".png", "SampleViewer.png", "PNG 图片", sv + "/SampleViewer.exe");
        Assoc(".zip", "SampleZip.zip", "ZIP 压缩文件", sz + "/SampleZip.exe");
        Assoc(".mp3", "OldPlayer.mp3", "MP3 音频", op + "/OldPlayer.exe");
        Assoc(".txt", "LegacyEdit.txt", "文本文档", PF + "/LegacyEdit/LegacyEdit.exe");
        Set(HKCR, ".pdf", "Content Type", "application/pdf");

        // shortcuts in the Start menu and on the public desktop
        string menu = "/Microsoft/Windows/Start Menu/Programs/";
        Lnk(E("ROAMING") + menu + "SampleSoft/示例看图.lnk", sv + "/SampleViewer.exe");
        Lnk(E("ROAMING") + menu + "快速笔记.lnk", qn + "/QuickNote.exe");
        Lnk(E("PD") + menu + "旧版播放器.lnk", op + "/OldPlayer.exe");
        Lnk(E("C") + "/Users/Public/Desktop/示例压缩.lnk", sz + "/SampleZip.exe");
    }
}
EOF
mcs -nologo -out:"$R/seed.exe" "$R/seed.cs"
mono "$R/seed.exe"
rm -f "$R/seed.cs" "$R/seed.exe"
touch "$R/.seeded"
echo "seeded sample data in $R"
