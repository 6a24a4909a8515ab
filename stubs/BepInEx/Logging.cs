// Stand-in for BepInEx.Logging (loader not available here): a log source writing "[Level:Source] text" lines to one replaceable sink.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static TextWriter sink;

        // Where every log line goes; Console.Out (as it is at the time of writing) unless the host sets another.
        public static TextWriter Sink { get => sink ?? Console.Out; set => sink = value; }

        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        void Write(string level, object data) => Sink.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
