using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

internal static class ExplorerDelivery {
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int pid);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int count);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint size, uint flags);

    internal static IntPtr TargetAt(Point point) {
        // GetAncestor with 2 gives the top-level window, whose class identifies the desktop or a
        // folder window.
        IntPtr root=GetAncestor(WindowFromPoint(point),2u);
        if(root==IntPtr.Zero) return IntPtr.Zero;
        try {
            int pid;GetWindowThreadProcessId(root,out pid);
            // Any failure reading the owning process, including access denial, is treated as no
            // target.
            using(var process=Process.GetProcessById(pid)) if(!string.Equals(process.MainModule.FileName,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"),StringComparison.OrdinalIgnoreCase)) return IntPtr.Zero;
            var name=ClassName(root);
            return name=="Progman"||name=="WorkerW"||name=="CabinetWClass"||name=="ExploreWClass"?root:IntPtr.Zero;
        } catch { return IntPtr.Zero; }
    }

    private static string ClassName(IntPtr window) { var value=new StringBuilder(256);GetClassName(window,value,value.Capacity);return value.ToString(); }
    internal static string Folder(IntPtr target) {
        if(target==IntPtr.Zero) return null;
        var name=ClassName(target);
        if(name=="Progman"||name=="WorkerW") return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        object shell=null;object windows=null;
        try {
            shell=Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application",true));
            windows=((dynamic)shell).Windows();
            foreach(dynamic window in (dynamic)windows) {
                try {
                    if((long)window.HWND==target.ToInt64()) {
                        string path=window.Document.Folder.Self.Path;
                        if(!string.IsNullOrWhiteSpace(path)&&Directory.Exists(path)) return path;
                    }
                }
                catch {}
                finally { if(Marshal.IsComObject(window)) Marshal.ReleaseComObject(window); }
            }
        } catch {}
        finally { if(windows!=null&&Marshal.IsComObject(windows))Marshal.ReleaseComObject(windows);if(shell!=null&&Marshal.IsComObject(shell))Marshal.ReleaseComObject(shell); }
        return null;
    }

    private static string MovedFile(FileStream source, string original) {
        var builder=new StringBuilder(32768); uint count=GetFinalPathNameByHandle(source.SafeFileHandle,builder,(uint)builder.Capacity,0);
        // A return at or above the capacity is the size the buffer would need, so the text is
        // incomplete.
        if(count==0||count>=builder.Capacity) return null;
        // The handle path carries a long-path prefix, so "\\?\UNC\srv\share\a.txt" becomes
        // "\\srv\share\a.txt" and "\\?\C:\a.txt" becomes "C:\a.txt".
        var value=builder.ToString();if(value.StartsWith("\\\\?\\UNC\\",StringComparison.OrdinalIgnoreCase))value="\\\\"+value.Substring(8);
        else if(value.StartsWith("\\\\?\\"))value=value.Substring(4);
        // Accept only a path with the same file name in a different directory outside the Recycle
        // Bin; an unchanged directory means the file has not moved yet.
        if(!string.Equals(Path.GetFileName(value),Path.GetFileName(original),StringComparison.OrdinalIgnoreCase)||string.Equals(Path.GetDirectoryName(value),Path.GetDirectoryName(original),StringComparison.OrdinalIgnoreCase)||value.IndexOf("\\$Recycle.Bin\\",StringComparison.OrdinalIgnoreCase)>=0) return null;
        return value;
    }

    internal static string Confirm(FileStream source, string original, string targetFolder) {
        byte[] hash=null;
        // Polls up to 32 times at 200 ms, about 6.4 seconds, for the shell to finish.
        for(int attempt=0;attempt<32;attempt++) {
            try {
                var moved=MovedFile(source,original);
                // When the open handle does not show a move, the drop may have copied the file, so
                // check under the same name in the target folder.
                if(moved==null && targetFolder!=null) moved=Path.Combine(targetFolder,Path.GetFileName(original));
                if(moved!=null && !string.Equals(moved,original,StringComparison.OrdinalIgnoreCase) && File.Exists(moved)) {
                    using(var stream=new FileStream(moved,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete)) {
                        if(stream.Length==source.Length) using(var sha=SHA256.Create()) {
                            // The source is hashed once, from position 0, and only after a length
                            // match.
                            if(hash==null) { source.Position=0;hash=sha.ComputeHash(source); }
                            if(Convert.ToBase64String(sha.ComputeHash(stream))==Convert.ToBase64String(hash)) return moved;
                        }
                    }
                }
            } catch(IOException) {} catch(UnauthorizedAccessException) {}
            System.Threading.Thread.Sleep(200);
        }
        return null;
    }
}
