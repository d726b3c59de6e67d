// Stand-in for the outside Megatrace library (see README and ../../../shared/STANDIN.md): logging.
using System;
using System.Collections.Generic;
using System.IO;

namespace Megatrace.Logging
{
    public interface ILogger
    {
        void Write(string line);
        void Flush();
        void Close();
    }

    public static class Log
    {
        private static readonly List<ILogger> Loggers = new List<ILogger>();

        public static void SetLogger(ILogger logger)
        {
            lock (Loggers) Loggers.Add(logger);
        }

        public static void Info(string format, params object[] args) => Write("INFO", null, format, args);
        public static void Debug(string format, params object[] args) => Write("DEBUG", null, format, args);
        public static void Error(string format, params object[] args) => Write("ERROR", null, format, args);
        public static void Error(Exception exception, string format, params object[] args) => Write("ERROR", exception, format, args);

        public static void Flush()
        {
            lock (Loggers) Loggers.ForEach(logger => logger.Flush());
        }

        public static void Close()
        {
            lock (Loggers)
            {
                Loggers.ForEach(logger => logger.Close());
                Loggers.Clear();
            }
        }

        private static void Write(string level, Exception exception, string format, object[] args)
        {
            var message = args != null && args.Length > 0 ? string.Format(format, args) : format;
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message;
            if (exception != null) line += Environment.NewLine + exception;
            lock (Loggers) Loggers.ForEach(logger => logger.Write(line));
        }
    }

    public class ConsoleLogger : ILogger
    {
        public void Write(string line) => Console.WriteLine(line);
        public void Flush() => Console.Out.Flush();
        public void Close() => Console.Out.Flush();
    }

    // Appends lines to name-START.log in the folder; Flush and Close hand the file to onFile and start a new one.
    public class LogpadLogger : ILogger
    {
        private readonly string folder, name;
        private readonly Action<string, byte[]> onFile;
        private string file;

        public LogpadLogger(string folder, string name, Action<string, byte[]> onFile)
        {
            this.folder = folder;
            this.name = name;
            this.onFile = onFile;
            Directory.CreateDirectory(folder);
            NewFile();
        }

        private void NewFile() => file = Path.Combine(folder, name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");

        public void Write(string line)
        {
            lock (this) File.AppendAllText(file, line + Environment.NewLine);
        }

        public void Flush()
        {
            lock (this)
            {
                if (!File.Exists(file)) return;
                var finished = file;
                NewFile();
                onFile(Path.GetFileName(finished), File.ReadAllBytes(finished));
                File.Delete(finished);
            }
        }

        public void Close() => Flush();
    }
}
