using System;
using System.Drawing;
using System.IO;

if(args.Length<3) { Console.WriteLine("usage: dotnet run --project example -- FILE X Y"); return 2; }
var folder=ExplorerDelivery.Folder(ExplorerDelivery.TargetAt(new Point(int.Parse(args[1]),int.Parse(args[2]))));
Console.WriteLine(folder==null?"no Explorer folder at that point":"target folder: "+folder);
var original=Path.GetFullPath(args[0]);
// Sharing Delete lets the file be moved while this handle stays open, so Confirm can still read
// it.
using(var source=new FileStream(original,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) {
    var landed=ExplorerDelivery.Confirm(source,original,folder);
    Console.WriteLine(landed==null?"not delivered":"delivered to "+landed);
    return landed==null?1:0;
}
