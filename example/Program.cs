// The game's part: makes Moments with a Lua side that prints each callback it gets, then runs a script of calls
// on it, one a line, as a Lua script would make them.
// Usage: Example SCRIPT
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using com.common.utils;
using com.ixrinia.moments;
using UnityEngine;

/// <summary>Moments as the game makes it, with its Lua side.</summary>
public class GameMoments : Moments
{
    public GameMoments(VirtualLuaFunction lua)
    {
        Init(lua);
    }
}

/// <summary>
/// Prints each call, and keeps it in Calls: the callback id and the values; a first value of -1 releases the id
/// that follows it.
/// </summary>
public class PrintingLua : VirtualLuaFunction
{
    public readonly List<object[]> Calls = new List<object[]>();
    List<object> values = new List<object>();

    public bool BeginCall()
    {
        values = new List<object>();
        return true;
    }

    public void Push(double t) { values.Add(t); }
    public void Push(int t) { values.Add(t); }
    public void Push(object t) { values.Add(t); }
    public void Push(string t) { values.Add(t); }

    public void EndPCall()
    {
        Calls.Add(values.ToArray());
        if (values.Count == 2 && Equals(values[0], -1))
        {
            Console.WriteLine("lua release " + values[1]);
        }
        else
        {
            Console.WriteLine("lua " + values[0] + ": " + string.Join(", ", values.Skip(1).Select(Show)));
        }
    }

    static string Show(object value)
    {
        WWW www = value as WWW;
        Texture2D texture = value as Texture2D;
        if (www != null)
        {
            return "WWW(" + www.url + ", error " + (www.error ?? "none") + ", " + www.bytes?.Length + " bytes)";
        }
        return texture != null ? "Texture2D(" + texture.width + "x" + texture.height + ")" : value == null ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

public static class Program
{
    /// <summary>
    /// Each line: a Moments method or property and its arguments (a byte[] given as a file's path, an argument
    /// with spaces in double quotes), "wait SECONDS" to run frames for that long, or
    /// "EventDispatcher.AddListener|RemoveListener NAME [string]" and "EventDispatcher.Dispatch NAME [ARG]".
    /// </summary>
    public static void Main(string[] args)
    {
        GameMoments moments = new GameMoments(new PrintingLua());
        EventDispatcher.AddListener<string>("com.ixrinia.setrootpath", path => Console.WriteLine("event com.ixrinia.setrootpath: " + path));
        foreach (string line in File.ReadAllLines(args[0]).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("#")))
        {
            Console.WriteLine("> " + line);
            string[] words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();
            try
            {
                if (words[0] == "wait")
                {
                    RunFrames(double.Parse(words[1], CultureInfo.InvariantCulture));
                }
                else if (words[0].StartsWith("EventDispatcher."))
                {
                    Events(words);
                }
                else
                {
                    Call(moments, words[0], words.Skip(1).ToArray());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + (e.InnerException ?? e).Message);
            }
        }
        moments.ShutDown();
        PlayerLoop.RunFrame();
    }

    public static void RunFrames(double seconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            PlayerLoop.RunFrame();
            Thread.Sleep(15);
        }
    }

    static void Call(Moments moments, string name, string[] args)
    {
        PropertyInfo property = typeof(Moments).GetProperty(name);
        if (property != null && args.Length == 1)
        {
            property.SetValue(moments, Argument(args[0], property.PropertyType));
            return;
        }
        MethodInfo method = typeof(Moments).GetMethods().First(m => m.Name == name && m.GetParameters().Length == args.Length);
        method.Invoke(moments, method.GetParameters().Select((p, i) => Argument(args[i], p.ParameterType)).ToArray());
    }

    static object Argument(string text, Type type)
    {
        return type == typeof(byte[]) ? File.ReadAllBytes(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    static readonly Dictionary<string, Action> plainListeners = new Dictionary<string, Action>();
    static readonly Dictionary<string, Action<string>> listeners = new Dictionary<string, Action<string>>();

    static void Events(string[] words)
    {
        string name = words[1];
        bool withArgument = words.Length > 2;
        if (!plainListeners.ContainsKey(name))
        {
            plainListeners[name] = () => Console.WriteLine("event " + name);
            listeners[name] = argument => Console.WriteLine("event " + name + ": " + argument);
        }
        switch (words[0])
        {
            case "EventDispatcher.AddListener":
                if (withArgument) EventDispatcher.AddListener(name, listeners[name]); else EventDispatcher.AddListener(name, plainListeners[name]);
                break;
            case "EventDispatcher.RemoveListener":
                if (withArgument) EventDispatcher.RemoveListener(name, listeners[name]); else EventDispatcher.RemoveListener(name, plainListeners[name]);
                break;
            case "EventDispatcher.Dispatch":
                if (withArgument) EventDispatcher.Dispatch(name, words[2]); else EventDispatcher.Dispatch(name);
                break;
        }
    }
}
