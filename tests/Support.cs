/*
 * Test helpers that filter recorded Lua calls by id, run engine frames until a condition holds,
 * start a local server once on a free loopback port, and make unique temporary folders and files.
 * Server's field initializers call Temp.Folder, so Temp's setup of UNITY_DATA_PATH runs before the
 * server starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class LuaCalls
{
    /// <summary>The values of each call to that id.</summary>
    public static List<object[]> To(this PrintingLua lua, int id)
    {
        // The first element of each call is its id and the rest are its values; if no call
        // matches, the list is empty.
        return lua.Calls.Where(c => Equals(c[0], id)).Select(c => c.Skip(1).ToArray()).ToList();
    }
}

public static class Frames
{
    public static void Until(Func<bool> done, double seconds = 10)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            // The time is checked before each frame, so a condition that never comes true fails
            // the test once the default 10 seconds pass.
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            PlayerLoop.RunFrame();
            Thread.Sleep(5);
        }
    }
}

/// <summary>The stand-in server on a free port, its folder, and the engine's data folders, made once.</summary>
public static class Server
{
    public const string SecretId = "AKIDtest";
    public const string SecretKey = "testSecretKey";
    public static readonly string Folder = Temp.Folder("server");
    public static readonly string Url = "http://127.0.0.1:" + FreePort();

    static Server()
    {
        StubServer.Start(new Uri(Url).Port, Folder, SecretId, SecretKey);
        Environment.SetEnvironmentVariable("MOMENTS_COS_ENDPOINT", Url);
    }

    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 makes the operating system pick a free port, and the listener is stopped so the
        // server can bind to that port.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public static class Temp
{
    static readonly string root = Path.Combine(Path.GetTempPath(), "moments-tests-" + Guid.NewGuid().ToString("N"));

    static Temp()
    {
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(root, "unity"));
    }

    /// <summary>A new empty folder, its path ending with a separator.</summary>
    public static string Folder(string name)
    {
        // Six hex characters of a new Guid keep folder names unique under the shared root.
        string path = Path.Combine(root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6)) + "/";
        Directory.CreateDirectory(path);
        return path;
    }

    public static string File(string folder, string name, int size)
    {
        // The folder path must end with a separator, as the paths from Folder do.
        string path = folder + name;
        // The bytes cycle from 'a' to 'z', so a size of 28 gives the letters a to z followed by
        // "ab".
        System.IO.File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)('a' + i % 26)).ToArray());
        return path;
    }
}
