/*
 * Installs, removes or verifies a per-user copy of an app stored as the manifest resource
 * "Desktop". Main picks the mode from the arguments and from where the running executable sits.
 * Install writes the resource and a copy of the running setup into Dir, registers an uninstall
 * entry under the current user, and creates shortcuts through WScript.Shell. When started from
 * UninstallPath, the program copies itself to a uniquely named temp file and launches that copy
 * with /remove, so the copy can delete the installed files, including the one that launched it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Setup {
  const string Title = "GarneVia Code";
  const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarneViaCode";
  static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarneVia Code", "Desktop");
  static string App = Path.Combine(Dir, "GarneViaDesktop.exe");
  static string UninstallPath = Path.Combine(Dir, "Uninstall.exe");
  static string[] Links = {
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GarneVia Code.lnk"),
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "GarneVia Code.lnk")
  };

  static bool Ask(string message) {
    return MessageBox.Show(message, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
  }
  static void Extract(string destination) {
    using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Desktop"))
    using (FileStream output = File.Create(destination)) input.CopyTo(output);
  }
  static void Install() {
    Directory.CreateDirectory(Dir);
    Extract(App);
    // This copy gives the uninstall entry an executable at UninstallPath, and starting it from
    // there leads Main into the removal branch.
    File.Copy(Application.ExecutablePath, UninstallPath, true);
    using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(Key)) {
      uninstall.SetValue("DisplayName", Title);
      uninstall.SetValue("DisplayVersion", "1.7.0");
      uninstall.SetValue("DisplayIcon", App);
      uninstall.SetValue("Publisher", "GarneVia");
      uninstall.SetValue("InstallLocation", Dir);
      uninstall.SetValue("UninstallString", "\"" + UninstallPath + "\" /uninstall");
      uninstall.SetValue("NoModify", 1);
      uninstall.SetValue("NoRepair", 1);
    }
    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
    foreach (string link in Links) {
      dynamic shortcut = shell.CreateShortcut(link);
      shortcut.TargetPath = App;
      shortcut.Arguments = "";
      shortcut.WorkingDirectory = Dir;
      shortcut.IconLocation = App + ",0";
      shortcut.Description = Title;
      shortcut.Save();
    }
  }
  static void Remove() {
    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
    foreach (string link in Links) {
      // Only shortcuts whose target equals App, ignoring case, are deleted, so a same-named link
      // pointing elsewhere is kept.
      if (File.Exists(link) && string.Equals((string)shell.CreateShortcut(link).TargetPath, App, StringComparison.OrdinalIgnoreCase)) File.Delete(link);
    }
    File.Delete(App); File.Delete(UninstallPath);
    // Dir is deleted only when empty, so any other files in it keep the folder in place.
    if (Directory.Exists(Dir) && Directory.GetFileSystemEntries(Dir).Length == 0) Directory.Delete(Dir);
    // Passing false means an already-missing key raises no exception.
    Registry.CurrentUser.DeleteSubKey(Key, false);
    MessageBox.Show("GarneVia Code를 제거했습니다. 브라우저 대화 기록은 유지됩니다.", Title);
  }
  [STAThread] static int Main(string[] args) {
    try {
      if (args.Length == 2 && args[0] == "/verify") {
        using (Stream expected = Assembly.GetExecutingAssembly().GetManifestResourceStream("Desktop"))
        using (FileStream actual = File.OpenRead(args[1])) {
          // Exit code 2 means the length or some byte differs, and 0 means identical; a missing
          // file throws and ends in the catch with 1.
          if (expected.Length != actual.Length) return 2;
          for (int i = 0; i < actual.Length; i++) if (expected.ReadByte() != actual.ReadByte()) return 2;
        }
        return 0;
      }
      if (string.Equals(Application.ExecutablePath, UninstallPath, StringComparison.OrdinalIgnoreCase)) {
        if (!Ask("GarneVia Code와 바로가기를 제거하시겠습니까?")) return 0;
        string temp = Path.Combine(Path.GetTempPath(), "GarneVia-Remove-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(UninstallPath, temp);
        Process.Start(temp, "/remove");
      } else if (args.Length == 1 && args[0] == "/remove") {
        // Only an executable named with the temp-copy prefix may remove; the one-second sleep
        // gives the launching setup time to exit so UninstallPath can be deleted.
        if (!Path.GetFileName(Application.ExecutablePath).StartsWith("GarneVia-Remove-")) return 1;
        System.Threading.Thread.Sleep(1000); Remove();
      } else if (Ask("현재 사용자 계정에 GarneVia Code를 설치하시겠습니까?\n\n" + Dir + "\n\n바탕 화면과 시작 메뉴의 GarneVia Code 바로가기를 만들거나 갱신합니다. 로컬 채팅에는 Ollama와 로컬 모델이 필요합니다. 설치 전 실행 중인 GarneVia Code를 닫아 주세요.")) {
        Install();
        if (Ask("설치가 완료되었습니다. GarneVia Code를 실행할까요?")) Process.Start(App);
      }
      return 0;
    } catch (Exception exception) {
      // Every failure, in any mode, shows its message and exits with 1.
      MessageBox.Show(exception.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error); return 1;
    }
  }
}
