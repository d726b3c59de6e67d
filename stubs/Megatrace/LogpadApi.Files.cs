// Stand-in for the outside Megatrace library (see README and ../../../shared/STANDIN.md): the server
// API. This part: databases and their files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using System.Text;
using System.Text.RegularExpressions;
using Megatrace.Core;
using Megatrace.LogpadServer.Model;
using Megatrace.LogpadServer.RestClient;

namespace Megatrace.LogpadServer
{
    public partial class LogpadApi
    {
        private static readonly Regex Timestamp = new Regex(@"^\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(\.\d+)?");

        private IEnumerable<DatabaseEntity> TenantDatabases(string tenant) => Store.Databases.Where(database => database.Tenant == tenant);

        private DatabaseEntity GetDatabase(string tenant, string name) => DatabaseManager.FindDatabase(tenant, name) ?? throw new ArgumentException("Unknown database " + name);

        private string StoredPath(string tenant, string database, string path) => Path.Combine(FileRepository.Root, tenant, database, path);

        private string FilePath(DatabaseEntity database, string path) => database.Storage != null ? Path.Combine(database.Storage, path) : StoredPath(database.Tenant, database.Name, path);

        // A relative path with '/' between its folders, which can't leave its database.
        private static string CheckPath(string path)
        {
            path = (path ?? "").Replace('\\', '/').Trim('/');
            if (path == "" || path.Split('/').Any(part => part == ".." || part == "")) throw new ArgumentException("Invalid path " + path);
            return path;
        }

        private void CheckNewName(string tenant, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Contains("/") || name.Contains("\\") || name.StartsWith(".")) throw new ArgumentException("Invalid database name " + name);
            if (DatabaseManager.FindDatabase(tenant, name) != null) throw new ArgumentException("The database already exists: " + name);
        }

        private static DatabaseResponse Response(DatabaseEntity database)
        {
            return new DatabaseResponse
            {
                Name = database.Name, Files = database.Files.Count, Bytes = database.Files.Sum(file => file.Size),
                CsvFields = database.CsvFields, Separator = database.Separator, Storage = database.Storage
            };
        }

        // The file's lines, each with the timestamp it starts with or, lacking one, the line before's.
        internal static IEnumerable<SearchHit> Lines(string path, byte[] data)
        {
            var lines = Encoding.UTF8.GetString(data).Split('\n');
            DateTime? timestamp = null;
            for (int i = 0; i < lines.Length; i++)
            {
                var text = lines[i].TrimEnd('\r');
                if (i == lines.Length - 1 && text == "") break;
                var match = Timestamp.Match(text);
                if (match.Success) timestamp = DateTime.Parse(match.Value.Replace('T', ' '), CultureInfo.InvariantCulture);
                yield return new SearchHit { Timestamp = timestamp, File = path, Line = i + 1, Text = text };
            }
        }

        private static FileMetadataResponse Metadata(DatabaseEntity database, string path, byte[] data)
        {
            var lines = Lines(path, data).ToList();
            return new FileMetadataResponse
            {
                Database = database.Name, Path = path, Size = data.Length, Lines = lines.Count,
                From = lines.FirstOrDefault(line => line.Timestamp != null)?.Timestamp, To = lines.LastOrDefault()?.Timestamp
            };
        }

        private static FileMetadataResponse FindFile(DatabaseEntity database, string path) => database.Files.FirstOrDefault(file => file.Path == path);

        [MethodImpl(Synchronized)]
        public DatabaseResponse[] GetDatabases(UserAuth auth)
        {
            return TenantDatabases(Check(auth, CanRead)).Select(Response).ToArray();
        }

        [MethodImpl(Synchronized)]
        public DatabaseEntity CreateDatabase(string tenant, string name)
        {
            CheckNewName(tenant, name);
            var database = new DatabaseEntity { Tenant = tenant, Name = name };
            Store.Databases.Add(database);
            StorageService.Save();
            return database;
        }

        [MethodImpl(Synchronized)]
        public DatabaseResponse CreateDatabase(UserAuth auth, string name)
        {
            return Response(CreateDatabase(Check(auth, CanWrite), name));
        }

        // A database whose files are those of the request's folder, read from there.
        [MethodImpl(Synchronized)]
        public DatabaseResponse PostDatabaseExternal(UserAuth auth, ExternalDatabaseRequest request)
        {
            var tenant = Check(auth, CanWrite);
            if (!Directory.Exists(request?.Storage)) throw new ArgumentException("No such folder " + request?.Storage);
            CheckNewName(tenant, request.Database);
            var database = new DatabaseEntity { Tenant = tenant, Name = request.Database, Storage = Path.GetFullPath(request.Storage) };
            foreach (var file in Directory.GetFiles(database.Storage, "*", SearchOption.AllDirectories).OrderBy(file => file, StringComparer.Ordinal))
            {
                var path = file.Substring(database.Storage.Length).Replace('\\', '/').TrimStart('/');
                database.Files.Add(Metadata(database, path, FileRepository.Read(file)));
            }
            Store.Databases.Add(database);
            StorageService.Save();
            return Response(database);
        }

        [MethodImpl(Synchronized)]
        public DatabaseResponse PostDatabaseCsvFields(UserAuth auth, DatabaseCsvFieldsRequest request)
        {
            var database = GetDatabase(Check(auth, CanWrite), request?.Database);
            database.CsvFields = request.Fields;
            database.Separator = string.IsNullOrEmpty(request.Separator) ? "," : request.Separator;
            StorageService.Save();
            return Response(database);
        }

        private void RemoveDatabase(DatabaseEntity database)
        {
            if (database.Storage == null) database.Files.ForEach(file => FileRepository.Delete(FilePath(database, file.Path)));
            Store.Databases.Remove(database);
        }

        [MethodImpl(Synchronized)]
        public void DeleteDatabase(UserAuth auth, string name)
        {
            RemoveDatabase(GetDatabase(Check(auth, CanWrite), name));
            StorageService.Save();
        }

        [MethodImpl(Synchronized)]
        public void RenameDatabase(UserAuth auth, string name, string newName)
        {
            var tenant = Check(auth, CanWrite);
            var database = GetDatabase(tenant, name);
            CheckNewName(tenant, newName);
            foreach (var file in database.Files)
            {
                if (database.Storage == null) FileRepository.Move(FilePath(database, file.Path), StoredPath(tenant, newName, file.Path));
                file.Database = newName;
            }
            database.Name = newName;
            StorageService.Save();
        }

        // Stores the bytes at the path in the database, replacing any file there.
        [MethodImpl(Synchronized)]
        public FileMetadataResponse AddFile(string tenant, string name, string path, byte[] data, bool compress = false)
        {
            var database = GetDatabase(tenant, name);
            path = CheckPath(path);
            FileRepository.Write(FilePath(database, path), data);
            var metadata = Metadata(database, path, data);
            database.Files.RemoveAll(file => file.Path == path);
            database.Files.Add(metadata);
            StorageService.Save();
            return metadata;
        }

        [MethodImpl(Synchronized)]
        public FileMetadataResponse AddFile(UserAuth auth, string name, string path, byte[] data)
        {
            return AddFile(Check(auth, CanWrite), name, path, data);
        }

        [MethodImpl(Synchronized)]
        public void DeleteFile(UserAuth auth, string name, string path)
        {
            var database = GetDatabase(Check(auth, CanWrite), name);
            var file = FindFile(database, CheckPath(path)) ?? throw new ArgumentException("Unknown file " + path);
            if (database.Storage == null) FileRepository.Delete(FilePath(database, file.Path));
            database.Files.Remove(file);
            StorageService.Save();
        }

        [MethodImpl(Synchronized)]
        public FileMetadataResponse ReindexFile(UserAuth auth, string name, string path)
        {
            var database = GetDatabase(Check(auth, CanWrite), name);
            var file = FindFile(database, CheckPath(path)) ?? throw new ArgumentException("Unknown file " + path);
            var metadata = Metadata(database, file.Path, FileRepository.Read(FilePath(database, file.Path)));
            database.Files[database.Files.IndexOf(file)] = metadata;
            StorageService.Save();
            return metadata;
        }

        [MethodImpl(Synchronized)]
        public DatabaseFiles GetDatabaseFiles(UserAuth auth, string name)
        {
            var database = GetDatabase(Check(auth, CanRead), name);
            return new DatabaseFiles { Database = database.Name, Files = database.Files.ToArray() };
        }

        [MethodImpl(Synchronized)]
        public string[] GetDatabaseFilesTimestampFromTo(UserAuth auth, string name)
        {
            var files = GetDatabase(Check(auth, CanRead), name).Files;
            return new[] { Format(files.Min(file => file.From)), Format(files.Max(file => file.To)) };
        }

        internal static string Format(DateTime? timestamp) => timestamp?.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        // The folders (subtrees) and files (null) below rootPath, depth levels deep.
        [MethodImpl(Synchronized)]
        public TreeDictionary GetDatabaseDirectoryTreeAtPathWithDepth(UserAuth auth, string name, string rootPath, int depth)
        {
            var database = GetDatabase(Check(auth, CanRead), name);
            var root = (rootPath ?? "").Replace('\\', '/').Trim('/');
            var tree = new TreeDictionary();
            foreach (var file in database.Files.Where(file => root == "" || file.Path.StartsWith(root + "/")))
            {
                var parts = file.Path.Substring(root == "" ? 0 : root.Length + 1).Split('/');
                var node = tree;
                for (int i = 0; i < parts.Length && i < depth; i++)
                {
                    if (i == parts.Length - 1)
                    {
                        node[parts[i]] = null;
                    }
                    else
                    {
                        if (!node.TryGetValue(parts[i], out var child)) node[parts[i]] = child = new TreeDictionary();
                        node = child;
                    }
                }
            }
            return tree;
        }

        // The path's first segment is the database, the rest the file's path in it.
        private static string[] AgentPath(string path)
        {
            var parts = CheckPath(path).Split(new[] { '/' }, 2);
            if (parts.Length < 2) throw new ArgumentException("The path must name a database and a file: " + path);
            return parts;
        }

        [MethodImpl(Synchronized)]
        public FileMetadataResponse AgentUploadFile(UserAuth auth, string path, byte[] data)
        {
            var parts = AgentPath(path);
            return AddFile(Check(auth, CanWrite), parts[0], parts[1], data);
        }

        [MethodImpl(Synchronized)]
        public FileMetadataResponse AgentGetFile(UserAuth auth, string path)
        {
            var parts = AgentPath(path);
            var database = DatabaseManager.FindDatabase(Check(auth, CanRead), parts[0]);
            return database == null ? null : FindFile(database, parts[1]);
        }
    }
}
