/*
 * Uninstalls an installed client as soon as the form is shown: after the user confirms, Uninstall
 * runs a fixed chain of removal steps, each on a pool thread via Task.Run and each returning a
 * ResultCode. A step runs only while the previous result is OK and isRunning is still true, so a
 * failing step or a confirmed close request ends the chain. RemoveShellExt reads InstallPath from
 * the install XML, and DeletePrograms and SetDeleteUninstaller rely on that field, so the order of
 * steps matters. The last step writes a batch file and registers it under RunOnce to remove
 * leftovers at the next start, after which a restart is offered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;

using Microsoft.Win32;
using Dordetia;
using Dordetia.Common;

namespace RenneLor
{
  public partial class FormMain : Form
  {
    #region 列挙型
    /// <summary>
    /// 処理終了コード
    /// </summary>
    private enum ResultCode
    {
      /// <summary>
      /// 正常
      /// </summary>
      OK = 0,
      /// <summary>
      /// エラー
      /// </summary>
      Error = 1,
      /// <summary>
      /// 再起動必要
      /// </summary>
      NeedReboot = 2
    }
    #endregion

    #region 定数、変数
    /// <summary>
    /// File name of the install information XML, found under
    /// CommonApplicationData\CompanyName\ProductName; read by RemoveShellExt and deleted by
    /// DeleteConfigXml.
    /// </summary>
    private static readonly string ConfigFile = "InstallInfo.DordetiaClient.xml";

    /// <summary>
    /// True from the start of Uninstall until its end; FormClosing clears it to ask the step chain
    /// to stop.
    /// </summary>
    private bool isRunning;
    /// <summary>
    /// Set only after a run that ended with DialogResult OK; FormClosing asks for confirmation only
    /// while this is false.
    /// </summary>
    private bool IsComplete;
    /// <summary>
    /// Filled by RemoveShellExt from the config XML; stays empty when the XML is missing, and
    /// Directory.Exists("") is false, so the deletions that depend on it are skipped.
    /// </summary>
    private string InstallPath = "";
    #endregion

    #region 初期化処理
    public FormMain() { InitializeComponent(); }

    private void FormMain_Load(object sender, EventArgs e)
    {
      this.Text = Properties.Resources.AppName;
      // The designer text starts with a space, so the module name is joined in front of it.
      label1.Text = Properties.Resources.ModuleName + label1.Text;
      // The detail label and the progress bar stay hidden until the user confirms the uninstall.
      labelDetail.Visible = false;
      progressBarDetail.Visible = false;
    }

    private void FormMain_Shown(object sender, EventArgs e)
    {
      // Runs from Shown rather than Load, so the confirmation dialogs appear over the visible
      // form.
      buttonUninstall_Click_Do();
    }

    private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
    {
      // アンインストール中に閉じようとした時は確認し、終了するなら実行中の処理の後で止める
      // (Uninstall が isRunning を見て中止し、buttonUninstall_Click_Do が閉じる)
      if (isRunning && !IsComplete)
      {
        // MessageBox runs its own message loop, so the awaited steps keep going behind it;
        // isRunning is read again only after it returns.
        bool stop = DialogResult.Yes == MessageBox.Show(this, Properties.Resources.MsgConfirmCancel, Properties.Resources.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // 確認の間にアンインストールが終わっていれば (Uninstall が最後に isRunning を戻す)、そのまま閉じる
        e.Cancel = isRunning;
        // Answering No leaves isRunning set, so the close stays cancelled and the chain continues.
        if (stop)
        {
          isRunning = false;
        }
      }
    }
    #endregion

    /// <summary>
    /// Called once from Shown as async void, so nothing awaits it. The log is initialized before
    /// anything in the chain writes to it.
    /// </summary>
    private async void buttonUninstall_Click_Do()
    {
      // ログ初期化
      Log.Initialize();

      // Answering No skips the whole chain and goes straight to Close.
      if (DialogResult.Yes == MessageBox.Show(this, Properties.Resources.MsgConfirmUninstall, Properties.Resources.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk))
      {
        // アンインストール表示
        label1.Text = Properties.Resources.LabelUninstalling;
        labelDetail.Visible = true;
        progressBarDetail.Visible = true;
        await Uninstall();
        // Uninstall sets OK only when the chain ran to its end; Cancel (stopped) and Abort
        // (failed) skip the restart question.
        if (DialogResult == DialogResult.OK)
        {
          IsComplete = true;
          if (DialogResult.Yes == MessageBox.Show(this, Properties.Resources.MsgConfirmReboot, Properties.Resources.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk))
          {
            Reboot();
          }
        }
      }
      // By now isRunning is false, so FormClosing closes the form without asking.
      Close();
    }

    #region アンインストール処理
    /// <summary>
    /// Each step checks both ret and isRunning, so the first Error, or a stop requested from
    /// FormClosing, skips every remaining step.
    /// </summary>
    private async Task Uninstall()
    {
      this.Text = Properties.Resources.AppName;
      Log.Write(Properties.Resources.MsgUninstallStart);
      isRunning = true;
      progressBarDetail.Minimum = 0;
      // Value starts at 1, the nine guarded steps each add 1 (2 to 10), and full success adds the
      // last one, so Value reaches Maximum 11 exactly.
      progressBarDetail.Maximum = 11;
      progressBarDetail.Value = 1;

      labelDetail.Text = Properties.Resources.MsgStoppingDordetia;
      // Each await resumes on the UI thread, so the label and progress bar changes between steps
      // are made there.
      ResultCode ret = await StopDordetia();

      if (ret == ResultCode.OK && isRunning)
      {
        progressBarDetail.Value++;
        labelDetail.Text = Properties.Resources.MsgDelete2StartUp;
        ret = await Delete2StartUp();
      }

      if (ret == ResultCode.OK && isRunning)
      {
        labelDetail.Text = Properties.Resources.MsgRemoveShellExt;
        progressBarDetail.Value++;
        ret = await RemoveShellExt();
      }

      if (ret == ResultCode.OK && isRunning)
      {
        labelDetail.Text = Properties.Resources.MsgReloadExp;
        progressBarDetail.Value++;
        ret = await ReloadExp();
        // ReloadExp reports a failure as NeedReboot, which is treated as success here.
        if (ret == ResultCode.NeedReboot)
        {
          ret = ResultCode.OK;
        }
      }

      // DeleteLogs can return NeedReboot, which is downgraded to OK so the remaining steps still
      // run; the batch removes the Log folder at the next start.
      if (ret == ResultCode.OK && isRunning)
      {
        progressBarDetail.Value++;
        labelDetail.Text = Properties.Resources.MsgDeleteLogs;
        ret = await DeleteLogs();
        if (ret == ResultCode.NeedReboot)
        {
          ret = ResultCode.OK;
        }
      }

      if (ret == ResultCode.OK && isRunning)
      {
        progressBarDetail.Value++;
        labelDetail.Text = Properties.Resources.MsgDeletePrograms;
        // Depends on InstallPath set by RemoveShellExt earlier in the chain.
        ret = await DeletePrograms();
        if (ret == ResultCode.NeedReboot)
        {
          ret = ResultCode.OK;
        }
      }

      if (ret == ResultCode.OK && isRunning)
      {
        progressBarDetail.Value++;
        labelDetail.Text = Properties.Resources.MsgDeleteFolder2StartMenu;
        ret = await DeleteFolder2StartMenu();
      }

      if (ret == ResultCode.OK && isRunning)
      {
        progressBarDetail.Value++;
        labelDetail.Text = Properties.Resources.MsgDeleteRegistry;
        ret = await DeleteRegistry();
      }

      if (ret == ResultCode.OK && isRunning)
      {
        progressBarDetail.Value++;
        labelDetail.Text = Properties.Resources.MsgDeleteConfigXml;
        // Runs after RemoveShellExt, which is the step that reads this XML.
        ret = await DeleteConfigXml();
      }

      if (ret == ResultCode.OK && isRunning)
      {
        labelDetail.Text = Properties.Resources.MsgSetDeleteUninstaller;
        progressBarDetail.Value++;
        // Kept last because the batch it writes removes the folder that also held the config XML.
        ret = await SetDeleteUninstaller();
      }

      Log.Write(Properties.Resources.MsgUninstallEnd);

      // The stop check comes first, so a cancel wins over whatever ret holds.
      if (!isRunning)
      {
        Log.Write(Properties.Resources.MsgUninstallCancel);
        DialogResult = DialogResult.Cancel;
      }
      else if (ret == ResultCode.OK)
      {
        progressBarDetail.Value++;
        MessageBox.Show(this, Properties.Resources.MsgFinishUninstall, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        DialogResult = DialogResult.OK;
      }
      else if (ret == ResultCode.NeedReboot)
      {
        MessageBox.Show(this, Properties.Resources.MsgFinishUninstallResultNeedtoReboot, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        DialogResult = DialogResult.OK;
      }
      else
      {
        MessageBox.Show(this, Properties.Resources.MsgFinishUninstallResultFail, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        DialogResult = DialogResult.Abort;
      }
      // Cleared at the end so that the Close in buttonUninstall_Click_Do does not trigger the
      // confirmation again.
      isRunning = false;
    }
    #endregion

    #region 共通処理
    // どこでもキャビネットの終了
    private async Task<ResultCode> StopDordetia()
    {
      return await Task.Run(() =>
      {
        try
        {
          Log.Write(Properties.Resources.MsgStopDordetiaStart);
          // No matching process means the loop does nothing and the step returns OK; a Kill
          // failure returns Error and ends the chain.
          foreach (Process p in Process.GetProcessesByName("RensaRex"))
          {
            p.Kill();
          }
          Log.Write(Properties.Resources.MsgStopDordetiaEnd);
          return ResultCode.OK;
        }
        catch (Exception ex)
        {
          Log.WriteException(ex);
          return ResultCode.Error;
        }
      });
    }

    // シェルと外部モジュールの紐づけを外すとともに、ローカルのファイルを削除
    private async Task<ResultCode> RemoveShellExt()
    {
      return await Task.Run(() =>
      {
        try
        {
          Log.Write(Properties.Resources.MsgRemoveShellExtStart);

          string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName, ConfigFile);
          if (File.Exists(path))
          {
            XDocument doc = XDocument.Load(path);
            // If the element is missing, root is null and reading Value throws, so the step
            // returns Error.
            XElement root = doc.XPathSelectElement("InstallInfo/InstallPath");
            // Written on a pool thread; the later steps read it only after this task has been
            // awaited.
            InstallPath = root.Value;
            if (Directory.Exists(InstallPath))
            {
              // RegAsm.exe is taken from the directory of the running CLR.
              string regasm = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "RegAsm.exe");

              // Mono には RegAsm.exe がない (COM の登録もない) ので、その時は登録解除を飛ばす
              if (File.Exists(regasm))
              {
                // Runs RegAsm with /u to remove the COM registration of PelnoNor.dll in the
                // install folder.
                Process process = new Process()
                {
                  StartInfo = {
                    FileName = regasm,
                    Arguments = $"\"{Path.Combine(InstallPath, "PelnoNor.dll")}\" /u",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = false,
                    CreateNoWindow = true,
                  }
                };
                process.Start();
                // Reads the redirected output to the end before WaitForExit, so a full output pipe
                // cannot block the child process.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Close();
              }
            }
          }

          Log.Write(Properties.Resources.MsgRemoveShellExtEnd);
          return ResultCode.OK;
        }
        catch (Exception ex)
        {
          Log.WriteException(ex);
          return ResultCode.Error;
        }
      });
    }

    // エクスプローラーを再起動
    private async Task<ResultCode> ReloadExp()
    {
      return await Task.Run(() =>
      {
        try
        {
          Log.Write(Properties.Resources.MsgReloadExpStart);
          // Kills every explorer process and waits for each to exit; any failure becomes
          // NeedReboot, which Uninstall accepts.
          foreach (Process exp in Process.GetProcessesByName("explorer"))
          {
            // タスクマネージャーに登録されているものは[プロセスの再起動]で戻すことができないので注意
            exp.Kill();
            exp.WaitForExit();
          }
          Log.Write(Properties.Resources.MsgReloadExpEnd);
          return ResultCode.OK;
        }
        catch (Exception ex)
        {
          Log.WriteException(ex);
          return ResultCode.NeedReboot;
        }
      });
    }

    // ログファイルの削除
    private async Task<ResultCode> DeleteLogs()
    {
      return await Task.Run(() =>
      {
        try
        {
          Log.Write(Properties.Resources.MsgLogsDeleteStart);

          // 本体と同じ "log" (Windows では大文字小文字を区別しないが、Mono では区別する)
          string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName, "log");
          if (Directory.Exists(path))
          {
            // Searches subfolders as well; only files matching the two name patterns are deleted,
            // and any other files in the folder stay.
            foreach (string file in Directory.GetFiles(path, "Dordetia_*.log", SearchOption.AllDirectories))
            {
              File.Delete(file);
            }
            foreach (string file in Directory.GetFiles(path, "DordetiaOpe_*.log", SearchOption.AllDirectories))
            {
              File.Delete(file);
            }
          }

          Log.Write(Properties.Resources.MsgLogsDeleteEnd);
          return ResultCode.OK;
        }
        catch (Exception ex)
        {
          Log.WriteException(ex);
          return ResultCode.NeedReboot;
        }
      });
    }

    // 登録集の削除
    private async Task<ResultCode> DeletePrograms()
    {
      return await Task.Run(() =>
      {
        try
        {
          // Counts failed attempts of the deletion loop below.
          int tryCount = 0;
          Log.Write(Properties.Resources.MsgProgramDeleteStart);

          // 登録チェック(重複登録が起こる場合があるので、先に削除しておく)
          foreach (KeyValuePair<string, Account> kv in Account.GetAccounts())
          {
            // Per-account cleanup runs before the install files are touched. An exception from
            // DeleteShortcut or DeleteDeskTopINI reaches the outer catch and ends the step with
            // NeedReboot, which skips the file deletion; the other two calls handle their own
            // errors.
            DeleteShortcut(kv.Value.DordetiaFolder);
            DeleteDeskTopINI(kv.Value.DordetiaFolder);
            RenameEscapeFolder(kv.Value.GUID, kv.Value.DordetiaFolder);
            RemoveDordetiaFolder2ExplorerNavigationWindow(kv.Value);
          }

          // An exception anywhere in an attempt leads to a 1-second wait and a full retry;
          // tryCount 0 and 1 retry, and at 2 the loop gives up, so there are at most three
          // attempts, and the step still returns OK.
          while (true)
          {
            try
            {
              if (Directory.Exists(InstallPath))
              {
                string[] paths = new string[]
                {
                    "Icon\\RensaRex.ico", "Icon\\Cabinet.ico",
                    "Icon\\Folder.ico", "Icon\\EscapeFolder.ico",
                    "Icon\\Overlay1Virtual.ico", "Icon\\Overlay2AutoDownload.ico", "Icon\\Overlay3Processing.ico", "Icon\\Overlay4Unregistered.ico",
                    "Icon\\ContextAutoDownload.png", "Icon\\ContextAutoDownloadAll.png", "Icon\\ContextFileReceive.png", "Icon\\ContextFileSend.png",
                    "Icon\\ContextFileVersion.png", "Icon\\ContextFindServer.png", "Icon\\ContextLock.png",
                    "Icon\\ContextServerCheck.png", "Icon\\ContextServerCheckAll.png", "Icon\\ContextClientCheck.png",
                    "Icon\\ContextTrashCans.png", "Icon\\ContextUnlock.png", "Icon\\ContextVirtual.png", "Icon\\ContextStatus.png",
                    "EntityFramework.dll", "EntityFramework.SqlServer.dll", "log4net.dll", "log4net.xml", "log4netInst.xml", "log4netUninst.xml", "SQLite.Interop.dll",
                    "SQLite.Interop32.dll", "SQLite.Interop64.dll", "System.Data.SQLite.dll", "System.Data.SQLite.EF6.dll",
                    "System.Data.SQLite.Linq.dll", "System.Data.SQLite_x64.dll", "System.Data.SQLite_x86.dll",
                    "System.Net.Http.Formatting.dll", "DotNetZip.dll", "Ionic.Zip.dll", "Newtonsoft.Json.dll", "Interop.Shell32.dll",
                    "account.db", "object.db", "setup.exe", "install.exe", "install.exe.config", "DordetiaCommon.dll",
                    "DordetiaMetaClear.exe", "DordetiaMetaClear.exe.config", "RensaRex.exe", "RensaRex.exe.config",
                    "RensaRexStop.exe", "RensaRexStop.exe.config", "DordetiaTrashDownload.exe", "mail.txt", "mailByReceive.txt", "mailpass.txt",
                    "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "Microsoft.Web.WebView2.Wpf.dll", "WebView2Loader.dll",
                    "PelnoNor.dll"
                };
                // Files already removed by an earlier attempt fail File.Exists and are skipped.
                for (int ii = 0; ii < paths.Length; ii++)
                {
                  string path = Path.Combine(InstallPath, paths[ii]);
                  if (File.Exists(path))
                  {
                    File.Delete(path);
                  }
                }
                try
                {
                  // A failure here is only logged and does not trigger a retry.
                  Directory.Delete(Path.Combine(InstallPath, "RensaRex.exe.WebView2"), true);
                }
                catch (Exception ex)
                {
                  Log.Write("RensaRex.exe.WebView2のフォルダーを削除できませんでした");
                  Log.WriteException(ex);
                }
                // The install folder is removed only when no file is left anywhere under it; any
                // empty subfolders go with it.
                if (!Directory.EnumerateFiles(InstallPath, "*", SearchOption.AllDirectories).Any())
                {
                  Directory.Delete(InstallPath, true);
                }
              }
              break;
            }
            catch (Exception)
            {
              if (tryCount < 2)
              {
                Thread.Sleep(1000);
                tryCount++;
              }
              else
              {
                break;
              }
            }
          }

          Log.Write(Properties.Resources.MsgProgramDeleteEnd);
          return ResultCode.OK;
        }
        catch (Exception ex)
        {
          Log.WriteException(ex);
          return ResultCode.NeedReboot;
        }
      });
    }

    // スタートメニューのフォルダーを削除
    private async Task<ResultCode> DeleteFolder2StartMenu()
    {
      return await Task.Run(() =>
      {
        try
        {
          Log.Write(Properties.Resources.MsgDeleteFolder2StartMenuStart);

          // The folder named after the module under the all-users Start menu programs folder is
          // removed recursively.
          string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Properties.Resources.ModuleName);
          // Mono では CommonPrograms が空文字で、path がカレントフォルダーからの相対パスになるので消さない
          if (Path.IsPathRooted(path) && Directory.Exists(path))
          {
            Directory.Delete(path, true);
          }

          Log.Write(Properties.Resources.MsgDeleteFolder2StartMenuEnd);
          return ResultCode.OK;
        }
        catch (Exception ex)
        {
          Log.WriteException(ex);
          return ResultCode.Error;
        }
      });
    }

    // スタートアップから消す
    private async Task<ResultCode> Delete2StartUp()
    {
      return await Task.Run(() =>
      {
        try
        {
          Log.Write(Properties.Resources.MsgDelete2StartUpStart);

          // All-users Startup folder, not the per-user one.
          string startup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
          // Mono にはスタートアップフォルダーがなく空文字が返るので、消すものもない
          if (startup != "")
          {
            DirectoryInfo dInfo = new DirectoryInfo(startup);
            // Looks only at top-level files; ToArray takes a snapshot before anything is deleted.
            foreach (var fInfo in dInfo.GetFiles().Where(x => x.FullName.Contains("どこでもキャビネット Windowsクライアント版アプリ")).ToArray())
            {
              fInfo.Delete();
            }
          }

          Log.Write(Properties.Resources.MsgDelete2StartUpEnd);
          return ResultCode.OK;
        }
        catch (Exception ex)
        {
          Log.WriteException(ex);
          return ResultCode.Error;
        }
      });
    }

    // レジストリの削除
    private async Task<ResultCode> DeleteRegistry()
    {
      return await Task.Run(() =>
      {
        RegistryKey regApp = null;
        try
        {
          Log.Write(Properties.Resources.MsgDeleteRegistryStart);

          string subKey = "";
          // Config.Is64BitRegistry selects the Wow6432Node path under HKLM.
          if (Config.Is64BitRegistry)
          {
            subKey = string.Format(@"software\Wow6432Node\{0}\{1}", Application.CompanyName, Application.ProductName);
          }
          else
          {
            subKey = string.Format(@"software\{0}\{1}", Application.CompanyName, Application.ProductName);
          }
          // Opened read-only just to test that it exists, because DeleteSubKeyTree throws when the
          // key is missing; it is closed before the tree is deleted.
          regApp = Registry.LocalMachine.OpenSubKey(subKey);
          if (regApp != null)
          {
            regApp.Close();
            regApp = null;
            Registry.LocalMachine.DeleteSubKeyTree(subKey);
          }

          Log.Write(Properties.Resources.MsgDeleteRegistryEnd);
          return ResultCode.OK;
        }
        catch (Exception ex)
        {
          Log.WriteException(ex);
          return ResultCode.Error;
        }
        finally
        {
          // regApp is still open here only if an exception came before it was closed.
          if (regApp != null)
          {
            regApp.Close();
          }
        }
      });
    }

    // アンインストール処理を次回に動作させる
    private async Task<ResultCode> SetDeleteUninstaller()
    {
      return await Task.Run(() =>
      {
        RegistryKey rk = null;
        try
        {
          Log.Write(Properties.Resources.MsgDeleteUninstallerStart);

          string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName);
          // Written in Shift_JIS rather than the UTF-8 that StreamWriter uses by default, and it
          // overwrites any earlier copy.
          using (StreamWriter inst = new StreamWriter($"{dir}\\delown.bat", false, Encoding.GetEncoding("shift_jis")))
          {
            inst.WriteLine("@echo off");
            // The DLL is deleted by the batch at the next start, when it is no longer loaded.
            inst.WriteLine($"del \"{Path.Combine(InstallPath, "PelnoNor.dll")}\"");
            // rd without /s removes only empty folders, so Icon and the install folder go only if
            // nothing else is left in them.
            inst.WriteLine($"rd \"{Path.Combine(InstallPath, "Icon")}\"");
            inst.WriteLine($"rd \"{InstallPath}\"");
            // %~dp0 is the batch file's own folder, so this removes the ProductName data folder,
            // including the batch itself.
            inst.WriteLine("rd /s /q \"%~dp0\"");
            inst.WriteLine("exit 0");
            inst.Close();
          }
          // RunOnce runs the batch once at the next start, when files that were locked in this
          // session, such as PelnoNor.dll, can be removed.
          // (Mono のレジストリには RunOnce のキーがないので、なければ作る)
          rk = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce");
          // The value name is ProductName, and the path is quoted so that spaces in it survive.
          rk.SetValue(Application.ProductName, $"\"{dir}\\delown.bat\"");

          Log.Write(Properties.Resources.MsgDeleteUninstallerEnd);
          return ResultCode.OK;
        }
        catch (Exception ex)
        {
          Log.WriteException(ex);
          return ResultCode.Error;
        }
        finally
        {
          if (rk != null)
          {
            rk.Close();
          }
        }
      });
    }

    // ConfigFileの削除
    private async Task<ResultCode> DeleteConfigXml()
    {
      return await Task.Run(() =>
      {
        try
        {
          Log.Write(Properties.Resources.MsgDeleteConfigXmlStart);

          // Same path that RemoveShellExt read InstallPath from.
          string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName, ConfigFile);
          if (File.Exists(path))
          {
            File.Delete(path);
          }

          Log.Write(Properties.Resources.MsgDeleteConfigXmlEnd);
          return ResultCode.OK;
        }
        catch (Exception ex)
        {
          Log.WriteException(ex);
          return ResultCode.Error;
        }
      });
    }

    private void Reboot()
    {
      try
      {
        // /r restarts, /f closes running applications without asking, and /t 0 means no delay; a
        // failure to start is ignored.
        Process p = new Process()
        {
          StartInfo = {
              FileName = "shutdown.exe",
              Arguments = "/r /f /t 0",
              UseShellExecute = false,
              CreateNoWindow = true,
            }
        };
        p.Start();
      }
      catch (Exception)
      {
        // 再起動失敗
      }
    }
    #endregion

    /// <summary>
    /// Removes desktop .lnk files whose target is the given folder; only the current user's desktop
    /// folder is searched.
    /// </summary>
    private void DeleteShortcut(string dordetiaDir)
    {
      string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      // Mono ではデスクトップのフォルダーがないことがある (ない時はショートカットもない)
      string[] paths = Directory.Exists(desktop) ? Directory.GetFiles(desktop, "*.lnk") : new string[0];
      // Trailing backslashes are trimmed on both sides and the comparison ignores case, so a
      // target "C:\Foo\" matches the folder "c:\foo".
      if (dordetiaDir.EndsWith(@"\"))
      {
        dordetiaDir = dordetiaDir.TrimEnd('\\');
      }
      foreach (string path in paths)
      {
        // CreateShortcut on an existing .lnk path loads that shortcut, so its TargetPath can be
        // read.
        IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
        IWshRuntimeLibrary.IWshShortcut win = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(path);
        string targetpath = win.TargetPath.ToLower();
        if (targetpath.EndsWith(@"\"))
        {
          targetpath = targetpath.TrimEnd('\\');
        }
        if (targetpath.ToLower() == dordetiaDir.ToLower())
        {
          File.Delete(path);
        }
      }
    }

    private void DeleteDeskTopINI(string folder)
    {
      // Both file names are removed from the folder tree.
      DeleteDeskTopINI(folder, "desktop.ini");
      DeleteDeskTopINI(folder, "dococabi.ini");
    }

    private void DeleteDeskTopINI(string folder, string file)
    {
      if (!Directory.Exists(folder))
      {
        return;
      }
      // Searches the folder and all of its subfolders.
      string[] files = Directory.GetFiles(folder, file, SearchOption.AllDirectories);

      foreach (string f in files)
      {
        // System, ReadOnly and Hidden are cleared one at a time, re-reading the attributes after
        // each, because File.Delete fails on read-only files.
        FileAttributes attrs = File.GetAttributes(f);
        if ((attrs & FileAttributes.System) == FileAttributes.System)
        {
          File.SetAttributes(f, attrs & ~FileAttributes.System);
          attrs = File.GetAttributes(f);
        }
        if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
        {
          File.SetAttributes(f, attrs & ~FileAttributes.ReadOnly);
          attrs = File.GetAttributes(f);
        }
        if ((attrs & FileAttributes.Hidden) == FileAttributes.Hidden)
        {
          File.SetAttributes(f, attrs & ~FileAttributes.Hidden);
          attrs = File.GetAttributes(f);
        }
        File.Delete(f);
        // Only one retry after 2 seconds; if that also fails, the exception goes to
        // DeletePrograms.
        if (File.Exists(f))
        {
          // 見つかった場合、削除中に何らかの理由でロックされていたと思われる。
          // リトライ時間はアプリケーションの寿命を伸ばす可能性があるので控えめに設定する
          Thread.Sleep(2000);
          File.Delete(f);
        }
      }
    }

    private void RenameEscapeFolder(string guid, string dordetiaFolder)
    {
      try
      {
        // For guid "abc", the folder "{abc}" becomes EscapeFolderName followed by "{abc}" in the
        // same parent; a missing folder or a failed move is only logged.
        string srcDir = Path.Combine(dordetiaFolder, @"{" + guid + "}");
        string destDir = Path.Combine(dordetiaFolder, Properties.Resources.EscapeFolderName + @"{" + guid + "}");
        Directory.Move(srcDir, destDir);
      }
      catch (Exception ex)
      {
        Log.WriteException(ex);
      }
    }

    /// <summary>
    /// Removes the account's shell namespace registration from HKCU; returns true only if every
    /// removal ran without an exception.
    /// </summary>
    private bool RemoveDordetiaFolder2ExplorerNavigationWindow(Dordetia.Common.Account account)
    {
      bool ret = false;

      try
      {
        // The GUID is upper-cased, and the triple braces in the interpolated strings wrap it in
        // literal braces, so "abc" becomes "{ABC}".
        string guid = account.GUID.ToUpper();

        // IDの削除
        RegistryKey rk = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, RegistryView.Registry64);
        // Uses the 64-bit registry view explicitly; passing false makes a missing key not an
        // error.
        rk.DeleteSubKeyTree($@"Software\Classes\CLSID\{{{guid}}}", false);
        rk.Close();

        // 削除したユーザの拡張IDとの紐づけ削除
        Registry.CurrentUser.DeleteSubKey($@"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{{{guid}}}", false);

        // ナビゲーションウインドウへの登録削除
        RegistryKey rk2 = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel", true);
        if (rk2 != null)
        {
          rk2.DeleteValue($"{{{guid}}}", false);
          rk2.Close();
        }

        ret = true;
      }
      catch (Exception ex)
      {
        Log.WriteException(ex);
      }
      return ret;
    }
  }
}
