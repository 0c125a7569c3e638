/*
 * Drives GameMoments through its network, file, log and event jobs, with a PrintingLua that
 * records every callback: lua.To(id) gives the values passed to one function id, in the order they
 * came, and lua.Calls gives every call, with its id first. The jobs finish over frames, so each
 * test starts a job, runs frames until the expected callbacks have arrived, and then checks their
 * values and the files on disk. Ids that must never be called are checked once the others have
 * come, or after frames have run for a set span.
 */
using System;
using System.IO;
using System.Linq;
using com.common.utils;
using UnityEngine;
using Xunit;

/// <summary>The network, file, log and event jobs, each through Moments as the example makes it.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit builds a new JobTests for each test, so every test gets its own recorder and its own
    /// GameMoments.
    /// </summary>
    readonly PrintingLua lua = new PrintingLua();
    readonly GameMoments moments;

    public JobTests()
    {
        moments = new GameMoments(lua);
    }

    [Fact]
    public void HttpRequestAnswersTheFinishIdOrTheErrorId()
    {
        // The first request goes to the test server and answers its finish id 1 with the posted
        // body; the second goes to a port from Server.FreePort, where the connection is refused,
        // and answers its error id 4.
        moments.wwwurl = Server.Url + "/api";
        moments.HttpRequest("action=ping", 1, 2);
        moments.wwwurl = "http://127.0.0.1:" + Server.FreePort() + "/api";
        moments.HttpRequest("action=ping", 3, 4);
        Frames.Until(() => lua.To(1).Count + lua.To(4).Count == 2);
        Assert.Equal("action=ping", lua.To(1)[0][0]);
        Assert.Contains("refused", (string)lua.To(4)[0][0]);
        // Each request answers just one of its two ids: the request that worked gives no error,
        // and the refused one gives no finish.
        Assert.Empty(lua.To(2));
        Assert.Empty(lua.To(3));
    }

    [Fact]
    public void HttpDownLoadSavesOnceAndCountsTheFileAgainstTheDiskLimit()
    {
        string folder = Temp.Folder("downloads");
        string source = Temp.File(Server.Folder, "download.bin", 3000);
        moments.downLoadPath = folder;
        moments.InitialNetHttp();
        // With 1000 passed as the limit, the 3000-byte download below is over it, so the
        // out-of-disk id 12, set once this cleanup has finished, is expected to be called once.
        moments.DeleteDirectory(folder, 10, 0, 1000, 1000, 10, 11);
        Frames.Until(() => lua.To(11).Count == 1);
        moments.SetOutOfDiskSpace(12);

        moments.HttpDownLoad(Server.Url + "/download.bin", 13, 14);
        Frames.Until(() => lua.To(13).Count == 1);
        // The finish id gets the saved path (folder plus the URL's file name) and 0 for a new
        // download; a second download of the same URL gives 1, and a 404 gives the error text and
        // 3.
        Assert.Equal(new object[] { folder + "download.bin", 0 }, lua.To(13)[0]);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(folder + "download.bin"));
        // Progress values must never go down and must end at exactly 1.
        double[] progress = lua.To(14).Select(v => (double)v[0]).ToArray();
        Assert.Equal(progress.OrderBy(p => p), progress);
        Assert.Equal(1, progress.Last());
        Assert.Single(lua.To(12));

        moments.HttpDownLoad(Server.Url + "/download.bin", 15, 16);
        moments.HttpDownLoad(Server.Url + "/missing.bin", 17, 18);
        Frames.Until(() => lua.To(15).Count + lua.To(17).Count == 2);
        Assert.Equal(new object[] { folder + "download.bin", 1 }, lua.To(15)[0]);
        // The text is the WWW stub's error, built from the status code and the reason phrase; the
        // failed download leaves no file behind.
        Assert.Equal(new object[] { "404 Not Found", 3 }, lua.To(17)[0]);
        Assert.False(File.Exists(folder + "missing.bin"));
    }

    [Fact]
    public void QueuedLoadsComeOneAfterAnotherAndACancelledOneNever()
    {
        string folder = Temp.Folder("loads");
        // The texts checked below ("a", "abc", "abcd") show files of 1, 3 and 4 bytes.
        moments.QueneWWWLoad(Temp.File(folder, "a.txt", 1), 21);
        moments.QueneWWWLoad(Temp.File(folder, "b.txt", 2), 22);
        moments.QueneWWWLoad(Temp.File(folder, "c.txt", 3), 23);
        // b is cancelled before any frame has run, while a is still ahead of it in the queue.
        moments.QueneWWWLoadCancel(22);
        Temp.File(Server.Folder, "forced.txt", 4);
        moments.FourceWWWLoad(Server.Url + "/forced.txt", 24);
        Frames.Until(() => lua.To(23).Count + lua.To(24).Count == 2);
        // Only 21 and 23 appear among all the calls, in that order: the queue ran a before c, and
        // the cancelled b never answered.
        Assert.Equal(new[] { 21, 23 }, lua.Calls.Select(c => c[0]).Where(id => Equals(id, 21) || Equals(id, 23)).Cast<int>());
        // Each callback's first value is the WWW itself, so its text can be read after the load.
        Assert.Equal("a", ((WWW)lua.To(21)[0][0]).text);
        Assert.Equal("abc", ((WWW)lua.To(23)[0][0]).text);
        Assert.Equal("abcd", ((WWW)lua.To(24)[0][0]).text);
        // d holds 8 << 20 = 8,388,608 bytes and gets one frame, in which the queue can start it,
        // before it is cancelled; so this cancel meets a load already under way, unlike b's.
        moments.QueneWWWLoad(Temp.File(folder, "d.txt", 8 << 20), 25);
        PlayerLoop.RunFrame();
        moments.QueneWWWLoadCancel(25);
        // Frames run for 0.2 seconds, and neither cancelled id may have been called.
        Program.RunFrames(0.2);
        Assert.Empty(lua.To(22));
        Assert.Empty(lua.To(25));
    }

    [Fact]
    public void DeleteDirectoryDeletesTheOldestFilesAFewAFrameDownToTheLimit()
    {
        string folder = Temp.Folder("cleanup");
        Directory.CreateDirectory(folder + "sub");
        foreach (string name in new[] { "1", "2", "sub/3", "4" })
        {
            Temp.File(folder, name, 100);
            // The 20 ms pause gives each file its own creation time, so oldest first the order is
            // 1, 2, sub/3, 4.
            System.Threading.Thread.Sleep(20);
        }
        // Four 100-byte files make 400 bytes, over the 300 limit; deleting from the oldest until
        // at most 150 bytes remain removes 1, 2 and sub/3, which leaves only 4 and no sub folder.
        moments.DeleteDirectory(folder, 1, 3600, 300, 150, 41, 42);
        Frames.Until(() => lua.To(42).Count == 1);
        Assert.Equal(new[] { "4" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
        Assert.Equal(new object[] { 3, 2, 1, 1 }, lua.To(41).Select(v => v[2]));

        // DeleteFile works at once, with no frames run.
        moments.DeleteFile(folder + "4");
        Assert.False(File.Exists(folder + "4"));

        DateTime now = DateTime.Now;
        for (int i = 0; i < 20; i++)
        {
            // Twenty 10-byte files share one creation time: 200 bytes is over the 100 limit, and
            // deleting down to 50 bytes leaves exactly 5, so equal times neither stop the deletion
            // nor make it take too many.
            File.SetCreationTime(Temp.File(folder, "same" + i, 10), now);
        }
        moments.DeleteDirectory(folder, 0, 3600, 100, 50, 45, 46);
        Frames.Until(() => lua.To(46).Count == 1);
        Assert.Equal(5, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public void DeleteDirectoryWithoutASizeLimitDeletesTheFilesOlderThanTheTimeAndEmptiedFolders()
    {
        string folder = Temp.Folder("cleanup");
        Directory.CreateDirectory(folder + "sub/deeper");
        Directory.CreateDirectory(folder + "kept/deeper");
        // The files dated 2020 are far older than the 3600 passed below; sub/deeper/old is one of
        // them, so its emptied folders go as well, while kept stays for its new file.
        File.SetCreationTime(Temp.File(folder, "sub/deeper/old", 10), new DateTime(2020, 1, 1));
        File.SetCreationTime(Temp.File(folder, "old", 10), new DateTime(2020, 1, 1));
        Temp.File(folder, "kept/deeper/new", 10);
        moments.DeleteDirectory(folder, 10, 3600, 0, 0, 43, 44);
        Frames.Until(() => lua.To(44).Count == 1);
        Assert.Equal(new[] { "kept" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
        Assert.True(File.Exists(folder + "kept/deeper/new"));

        // The cleanup above set a limit of 0, and with it adding a file to FileManager does not
        // call the out-of-disk id.
        moments.SetOutOfDiskSpace(45);
        com.ixrinia.FileManager.instance.AddFile(folder + "kept/deeper/new");
        Assert.Empty(lua.To(45));
    }

    [Fact]
    public void LogWritesByTypeOnlyWhileEnabled()
    {
        StringWriter console = new StringWriter();
        TextWriter before = Console.Out;
        // The Debug stub writes to the console, so redirecting Console.Out catches the log lines.
        Console.SetOut(console);
        try
        {
            // Logged before SetEnableLog(true), so nothing is written.
            moments.Log(0, "hidden");
            moments.SetEnableLog(true);
            moments.Log(0, "info");
            moments.Log(1, "warning");
            moments.Log(2, "error");
            // Type 5 is none of 0, 1 and 2 and writes nothing, which leaves three lines; their
            // prefixes (none, "Warning: " and "Error: ") come from the Debug stub and show which
            // of its methods each type reached.
            moments.Log(5, "unknown");
        }
        finally
        {
            Console.SetOut(before);
        }
        string[] lines = console.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.Matches("^Moments:\\d+:info$", lines[0]);
        Assert.Matches("^Warning: Moments:\\d+:warning$", lines[1]);
        Assert.Matches("^Error: Moments:\\d+:error$", lines[2]);
    }

    [Fact]
    public void EventDispatcherCallsItsListenersWithAndWithoutAnArgument()
    {
        int plain = 0;
        string received = null;
        Action onPlain = () => plain++;
        Action<string> onPath = path => received = path;
        EventDispatcher.AddListener("test.plain", onPlain);
        EventDispatcher.AddListener("com.ixrinia.setrootpath", onPath);
        EventDispatcher.Dispatch("test.plain");
        string folder = Temp.Folder("root");
        // Setting downLoadPath dispatches com.ixrinia.setrootpath with the new folder, which
        // onPath receives.
        moments.downLoadPath = folder;
        EventDispatcher.RemoveListener("test.plain", onPlain);
        EventDispatcher.RemoveListener("com.ixrinia.setrootpath", onPath);
        // After the removal neither listener runs: plain stays 1, and received keeps the first
        // folder.
        EventDispatcher.Dispatch("test.plain");
        moments.downLoadPath = Temp.Folder("root");
        Assert.Equal(1, plain);
        Assert.Equal(folder, received);
    }

    [Fact]
    public void ShutDownDropsTheRunningRequestsAndALaterRequestMakesANewObject()
    {
        moments.wwwurl = Server.Url + "/api";
        moments.HttpRequest("before", 51, 52);
        // ShutDown comes right after the request, and the 0.3 seconds of frames that follow bring
        // no callback of any id.
        moments.ShutDown();
        Program.RunFrames(0.3);
        Assert.Empty(lua.Calls);
        // A request made after ShutDown still works and is answered with its posted body.
        moments.HttpRequest("after", 53, 54);
        Frames.Until(() => lua.To(53).Count == 1);
        Assert.Equal("after", lua.To(53)[0][0]);
    }
}
