// Stand-in for the outside Megatrace library (see README and ../../../shared/STANDIN.md): metadata kept
// in one JSON file, and file contents kept in a folder.
using System;
using System.IO;
using Megatrace.Core.Utils;
using Megatrace.LogpadServer.Model;
using Newtonsoft.Json;

namespace Megatrace.LogpadServer.Database
{
    public class StorageService
    {
        private readonly string file;
        internal readonly Store Data;

        // The two numbers are not used by the stand-in.
        public StorageService(string folder, int unused1, int unused2)
        {
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, "storage.json");
            Data = File.Exists(file) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(file)) : new Store();
        }

        internal void Save()
        {
            File.WriteAllText(file + ".tmp", JsonConvert.SerializeObject(Data));
            if (File.Exists(file)) File.Delete(file);
            File.Move(file + ".tmp", file);
        }
    }
}

namespace Megatrace.LogpadServer.Model.Storage
{
    public static class StorageFactory
    {
        // The setting is a folder path; relative paths are taken from the working directory.
        public static string CreateRepository(string setting)
        {
            if (string.IsNullOrWhiteSpace(setting) || setting.Contains("://") || setting.Contains("="))
            {
                throw new ArgumentException("Storage must be a folder path: " + setting);
            }
            return Path.GetFullPath(setting);
        }
    }

    public class FileRepository
    {
        internal readonly string Root;
        private readonly DataCache cache;

        public FileRepository(string root, DataCache cache)
        {
            Root = root;
            this.cache = cache;
            Directory.CreateDirectory(root);
        }

        internal byte[] Read(string path)
        {
            var data = cache.Get(path);
            if (data == null) cache.Put(path, data = File.ReadAllBytes(path));
            return data;
        }

        internal void Write(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            cache.Put(path, data);
        }

        internal void Delete(string path)
        {
            cache.Remove(path);
            File.Delete(path);
        }

        internal void Move(string from, string to)
        {
            cache.Remove(from);
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Move(from, to);
        }
    }
}

namespace Megatrace.LogpadServer.Search
{
    public class Prefetcher
    {
    }
}
