// Stand-in for Unity's Debug and Application: log lines go to the console; the data folders lie under the
// folder that the UNITY_DATA_PATH environment variable names (the system's temp folder when it is unset).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            Console.WriteLine("Warning: " + string.Format(format, args));
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            LogError(string.Format(format, args));
        }
    }

    public static class Application
    {
        public static string persistentDataPath
        {
            get { return Folder("persistent"); }
        }

        public static string temporaryCachePath
        {
            get { return Folder("cache"); }
        }

        static string Folder(string name)
        {
            string root = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");
            string path = Path.Combine(string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "unity-data") : root, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
