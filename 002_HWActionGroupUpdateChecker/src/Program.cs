/*
 * Runs a quiet update check when the second of three arguments is "--check", and otherwise opens
 * the update window. Quiet mode compares the server's latest release with the higher of the
 * running version and the installed-version file. It writes "current", "available" or "error" into
 * a receipt file, and only when that file already exists, is empty and sits directly in the temp
 * directory. Window mode needs exactly one valid version argument. It holds a named mutex tied to
 * the install directory, so that only one window per directory runs at a time.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace HWActionGroupUpdateChecker {
 static class Program {
  [STAThread] static void Main(string[] args) {
   // This setting applies to every request UpdateFeed makes in either mode, so it must come before
   // any check or download.
   System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
   string appDirectory=AppDomain.CurrentDomain.BaseDirectory;
   // The arguments are ordered as version, "--check", then receipt path, and this branch returns
   // before any Windows Forms setup.
   if(args.Length==3 && args[1]=="--check"){CheckSilently(args[0],args[2],appDirectory);return;}
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   Version runningVersion;
   if(args.Length!=1 || !UpdateFeed.TryParseVersion(args[0],out runningVersion)){MessageBox.Show("请从 3ds Max 的会玩动作组面板点击「更新」。","会玩动作组 · 更新",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
   // The path is made full, loses its trailing separator and is upper-cased, so "C:\Tools\" and
   // "c:\tools" give the same key.
   string directoryKey=Path.GetFullPath(appDirectory).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
   string mutexName;
   using(SHA256 sha=SHA256.Create()){
    byte[] hash=sha.ComputeHash(Encoding.UTF8.GetBytes(directoryKey));
    // The hash turns any path into a fixed 64-character hex name with no backslashes, and "Local\"
    // limits the mutex to the current session.
    mutexName="Local\\HWActionGroupUpdate-"+BitConverter.ToString(hash).Replace("-","");
   }
   bool mutexCreated;
   using(Mutex updateMutex=new Mutex(true,mutexName,out mutexCreated)){
    // A second launch for the same directory exits silently while the first window is open.
    if(!mutexCreated) return;
    try {
     Application.Run(new UpdateForm(args[0],runningVersion,appDirectory));
    } finally {
     // The mutex is held by this thread because it was created with initial ownership, and it is
     // released even if the window throws.
     updateMutex.ReleaseMutex();
    }
   }
  }

  static void CheckSilently(string versionText,string receipt,string installDirectory) {
   string temporaryPath=null;
   try {
    Version runningVersion;
    if(!UpdateFeed.TryParseVersion(versionText,out runningVersion)) return;
    string receiptPath=Path.GetFullPath(receipt);
    string receiptDirectory=Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
    // The caller must create the empty receipt in the temp directory first; otherwise nothing is
    // written and the file is left as it is.
    if(!string.Equals(Path.GetDirectoryName(receiptPath),receiptDirectory,StringComparison.OrdinalIgnoreCase) || !IsEmptyReceipt(receiptPath)) return;
    string result;
    try {
     Version installedVersion=ReadInstalledVersionForCheck(installDirectory,runningVersion);
     UpdateRelease release=UpdateFeed.ReadLatestAsync().GetAwaiter().GetResult();
     // For example, with 3.07 installed, a release of 3.07 gives "current", while 3.10 gives
     // "available" if it has an updatePackage and "error" if it has none.
     result=release.Version.CompareTo(installedVersion)<=0?"current":(release.Package!=null?"available":"error");
    } catch(Exception) {
     result="error";
    }
    // The receipt is checked again because the network call can take up to the manifest timeout,
    // and a receipt that gained content in the meantime is left alone.
    if(!IsEmptyReceipt(receiptPath)) return;
    // The temporary file sits in the receipt's own directory so that File.Replace works within one
    // volume, and CreateNew fails rather than overwrite an existing file.
    temporaryPath=Path.Combine(receiptDirectory,"HWActionGroup-check-"+Guid.NewGuid().ToString("N")+".tmp");
    using(FileStream stream=new FileStream(temporaryPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
     byte[] bytes=Encoding.UTF8.GetBytes(result);
     stream.Write(bytes,0,bytes.Length);
    }
    // File.Replace moves the temporary file onto the receipt, so the delete in finally matters
    // only when an earlier step failed.
    File.Replace(temporaryPath,receiptPath,null);
   } catch(Exception) {
   } finally {
    if(temporaryPath!=null) {
     try {File.Delete(temporaryPath);} catch(IOException) {} catch(UnauthorizedAccessException) {}
    }
   }
  }

  static bool IsEmptyReceipt(string path) {
   FileInfo receipt=new FileInfo(path);
   return receipt.Exists && receipt.Length==0 && (receipt.Attributes & (FileAttributes.Directory|FileAttributes.ReparsePoint))==0;
  }

  /// <summary>
  /// A file that is missing, longer than 32 bytes, a reparse point or unparsable is ignored, and
  /// read errors reach the caller, which turns them into "error".
  /// </summary>
  static Version ReadInstalledVersionForCheck(string installDirectory,Version runningVersion) {
   string installedVersionPath=Path.Combine(installDirectory,"HWActionGroup_InstalledVersion.txt");
   FileInfo installedVersionFile=new FileInfo(installedVersionPath);
   if(!installedVersionFile.Exists || installedVersionFile.Length>32 || (installedVersionFile.Attributes & FileAttributes.ReparsePoint)!=0) return runningVersion;
   Version installedVersion;
   string text=File.ReadAllText(installedVersionPath,Encoding.UTF8).TrimStart('\uFEFF').Trim();
   return UpdateFeed.TryParseVersion(text,out installedVersion) && installedVersion.CompareTo(runningVersion)>0
    ? installedVersion : runningVersion;
  }
 }
}
