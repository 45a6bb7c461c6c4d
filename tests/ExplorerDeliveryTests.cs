using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

public class ExplorerDeliveryTests {
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    [Fact] public void TargetAtTakesOnlyExplorerWindows() {
        setenv("STUB_WINDOWS",$"CabinetWClass 0 0 100 100 {Environment.ProcessId}",1);
        Assert.Equal(IntPtr.Zero,ExplorerDelivery.TargetAt(new Point(200,200)));
        // The point is inside the rectangle, but the window belongs to this process, so it is
        // still not taken.
        Assert.Equal(IntPtr.Zero,ExplorerDelivery.TargetAt(new Point(10,10)));
    }

    [Fact] public void FolderOfTheDesktop() {
        setenv("STUB_WINDOWS","Progman 0 0 100 100 1",1);
        // A Progman window maps to the user's desktop directory, and a zero handle gives no
        // folder.
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),ExplorerDelivery.Folder((IntPtr)1));
        Assert.Null(ExplorerDelivery.Folder(IntPtr.Zero));
    }

    [Fact] public void ConfirmFindsTheFileByContent() {
        var root=Directory.CreateTempSubdirectory().FullName;var target=Directory.CreateDirectory(Path.Combine(root,"target")).FullName;
        var original=Path.Combine(root,"a.txt");var copy=Path.Combine(target,"a.txt");var moved=Path.Combine(root,"moved","a.txt");
        File.WriteAllText(original,"payload");
        using(var source=new FileStream(original,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) {
            File.Copy(original,copy);
            Assert.Equal(copy,ExplorerDelivery.Confirm(source,original,target));
            // The copy keeps its name but its bytes differ, so Confirm must reject it because the
            // match is by content.
            File.WriteAllText(copy,"PAYLOAD");
            Assert.Null(ExplorerDelivery.Confirm(source,original,target));
            Directory.CreateDirectory(Path.GetDirectoryName(moved));File.Move(original,moved);
            // With no target folder, the moved original is still reported while source stays open.
            Assert.Equal(moved,ExplorerDelivery.Confirm(source,original,null));
        }
        Directory.Delete(root,true);
    }
}
