// Loads one study from the local mini-archive (<IMAGELOADERS_DATA>/LocalPPACS) and prints what the
// load wrote to its log: dotnet run --project example -- <StudyInstanceUID>
using System;
using System.IO;
using System.Threading;
using BELROREL.DICOMSDK.ImageLoaders.LocalPPACS;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <StudyInstanceUID>");
    return 2;
}

var server = new LocalPPACSLoadServer();
server.SetLogFileName();
server.Prepare();
string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "Load.LocalPPACS.Log");
long start = File.Exists(log) ? new FileInfo(log).Length : 0;

var loader = new LocalPPACSLoader();
loader.BindNotifyHWND(1);
loader.BindWindowHWND(2);
loader.LoadByStudy("example", args[0]);

// The load runs on the loader's worker thread: wait until it has written to the log and stopped.
long size = start, seen;
do
{
    seen = size;
    Thread.Sleep(300);
    size = File.Exists(log) ? new FileInfo(log).Length : 0;
}
while (size == start || size != seen);

using (var reader = new StreamReader(log))
{
    reader.BaseStream.Seek(start, SeekOrigin.Begin);
    Console.Write(reader.ReadToEnd());
}
loader.Dispose();
server.Quit();
return 0;
