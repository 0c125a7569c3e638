/*
 * Checks the pieces under the jobs one at a time: the order in which HttpNet and RequestQuene run,
 * finish and dispose of requests, how EventDispatcherObserver keeps and matches listeners, how
 * ProxyLua treats unset and released ids, and how DeleteInfo picks files by size limit or by age.
 * Step writes each call made on it into a shared list, so a test compares that list with the order
 * it expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.common.utils;
using com.ixrinia;
using com.ixrinia.moments.net;
using Xunit;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    class Step : INetRequest
    {
        public readonly List<string> log;
        public readonly string name;
        /// <summary>
        /// done starts true, so a step finishes in the same pass that runs it unless a test holds
        /// it back.
        /// </summary>
        public bool done = true;

        public Step(List<string> log, string name)
        {
            this.log = log;
            this.name = name;
        }

        public override void Execute() { log.Add(name + " Execute"); }
        public override bool IsDone() { return done; }
        public override void OnFinsh() { log.Add(name + " OnFinsh"); }
        public override void Dispose() { log.Add(name + " Dispose"); }
    }

    [Fact]
    public void HttpNetRunsTheOldestRequestFirstAndAFinishedOneThroughInOneTick()
    {
        List<string> log = new List<string>();
        HttpNet net = new HttpNet();
        Step waiting = new Step(log, "a") { done = false };
        net.Request(waiting);
        net.Request(new Step(log, "b"));
        net.Tick();
        // One Tick runs both in request order and finishes b at once, while a, not yet done, waits
        // for the next Tick.
        Assert.Equal(new[] { "a Execute", "b Execute", "b OnFinsh", "b Dispose" }, log);
        waiting.done = true;
        net.Tick();
        // a finishes only once done is set, with OnFinsh before Dispose.
        Assert.Equal(new[] { "a OnFinsh", "a Dispose" }, log.Skip(4));
    }

    [Fact]
    public void RequestQueneRunsItsItemsOneAfterAnotherAndDropsAPoppedOne()
    {
        List<string> log = new List<string>();
        RequestQuene<Step> quene = new RequestQuene<Step>();
        Step first = new Step(log, "a") { done = false };
        Step popped = new Step(log, "b");
        quene.Push(first);
        quene.Push(popped);
        quene.Push(new Step(log, "c"));
        // Only a runs while it is not done; b and c wait behind it.
        Frames.Until(() => log.Count == 1);
        // b is popped while it is waiting, so it never runs.
        quene.Pop(popped);
        first.done = true;
        Frames.Until(() => log.Count == 6);
        Assert.Equal(new[] { "a Execute", "a OnFinsh", "a Dispose", "c Execute", "c OnFinsh", "c Dispose" }, log);
        // A step pushed after the queue has emptied still runs all the way through: 6 + 3 = 9
        // entries.
        quene.Push(new Step(log, "d"));
        Frames.Until(() => log.Count == 9);
    }

    [Fact]
    public void EventDispatcherObserverKeepsDuplicatesAndSkipsOtherSignatures()
    {
        EventDispatcherObserver<string> observer = new EventDispatcherObserver<string>();
        int calls = 0;
        Action handler = () => calls++;
        observer.AddListener("key", handler);
        observer.AddListener("key", handler);
        // Both copies of the handler are kept; the dispatch with a string argument skips them, and
        // the plain one runs both, which gives 2.
        observer.Dispatch("key", "an argument");
        observer.Dispatch("key");
        Assert.Equal(2, calls);
        // Remove takes away one copy, so the next dispatch adds 1.
        observer.Remove("key", handler);
        observer.Dispatch("key");
        Assert.Equal(3, calls);
        // RemoveListener takes away the other copy, and Remove on a key with no listeners throws
        // nothing.
        observer.RemoveListener("key", handler);
        observer.Remove("missing", handler);
        observer.Dispatch("key");
        Assert.Equal(3, calls);
        observer.Add<int>("other", i => { });
        // A key that holds an Action<int> rejects an Action<string> with InvalidCastException.
        Assert.Throws<InvalidCastException>(() => observer.Add<string>("other", s => { }));
    }

    [Fact]
    public void ProxyLuaSkipsTheUnsetIdAndReleasesARegisteredOne()
    {
        PrintingLua lua = new PrintingLua();
        // The GameMoments is made only for its construction, after which ProxyLua's calls reach
        // this recorder.
        new GameMoments(lua);
        Assert.False(ProxyLua.BeginPush(-1));
        int id = 7;
        ProxyLua.DestoryId(ref id);
        ProxyLua.DestoryId(ref id);
        // The first DestoryId records [-1, 7] and sets id to -1; the second, given -1, records
        // nothing, as the single entry shows.
        Assert.Equal(-1, id);
        Assert.Equal(new[] { new object[] { -1, 7 } }, lua.Calls);
    }

    [Fact]
    public void DeleteInfoLeavesAFolderUnderItsLimitAndCollectsOnlyOldFilesWithoutOne()
    {
        string folder = Temp.Folder("info");
        Temp.File(folder, "old", 100);
        System.Threading.Thread.Sleep(20);
        long cutoff = DateTime.Now.Ticks;
        System.Threading.Thread.Sleep(20); // file times come from a coarser clock
        Temp.File(folder, "new", 100);
        // Two 100-byte files make 200 bytes, under the 201 limit, so the cleanup is done at once
        // and deletes nothing.
        DeleteInfo info = new DeleteInfo { LimitDeleteSize = 201, proNum = 0 };
        info.FindFileInfo(folder);
        Assert.True(info.DeleteReturnIsDone());
        Assert.Equal(2, Directory.GetFiles(folder).Length);

        // With no size limit, only files created before cutoff are collected: old, and not new.
        info = new DeleteInfo { timeTickes = cutoff, proNum = 0 };
        info.FindFileInfo(folder);
        Assert.Equal(1, info.MaxFileNum);
        Assert.True(info.DeleteReturnIsDone());
        Assert.Equal(new[] { "new" }, Directory.GetFiles(folder).Select(Path.GetFileName));
    }
}
