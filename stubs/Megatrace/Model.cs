// Stand-in for the outside Megatrace library (see README and ../../../shared/STANDIN.md): the stored
// entities and the request and response types.
using System;
using System.Collections.Generic;
using Megatrace.LogpadServer.RestClient;
using Newtonsoft.Json;

namespace Megatrace.LogpadServer.Model
{
    [JsonObject(MemberSerialization.Fields)]
    public class UserEntity
    {
        internal string Logon, Salt, Hash, Name, Company;
        // Rights per tenant; every user owns the tenant named like its logon.
        internal Dictionary<string, Rights> Rights = new Dictionary<string, Rights>();
    }

    [JsonObject(MemberSerialization.Fields)]
    internal class Rights
    {
        internal bool IsAdmin, CanWrite, CanRead;
    }

    [JsonObject(MemberSerialization.Fields)]
    public class DatabaseEntity
    {
        internal string Tenant, Name, Separator, Storage;
        internal string[] CsvFields;
        internal List<FileMetadataResponse> Files = new List<FileMetadataResponse>();
    }

    // Limits of -1 are unlimited; the use is computed when asked.
    public class QuotaEntity
    {
        public string Tenant { get; set; }
        public int MaxDatabases { get; set; }
        public int MaxFiles { get; set; }
        public long MaxBytes { get; set; }
        public int Databases { get; set; }
        public int Files { get; set; }
        public long Bytes { get; set; }
    }

    [JsonObject(MemberSerialization.Fields)]
    internal class Store
    {
        internal List<UserEntity> Users = new List<UserEntity>();
        internal List<DatabaseEntity> Databases = new List<DatabaseEntity>();
        internal List<QuotaEntity> Quotas = new List<QuotaEntity>();
        internal Dictionary<string, List<SavedSearchResult>> SavedSearches = new Dictionary<string, List<SavedSearchResult>>();
        internal Dictionary<string, List<WidgetProfileResult>> WidgetProfiles = new Dictionary<string, List<WidgetProfileResult>>();
        // Pending sign-up and reset codes by "kind:e-mail".
        internal Dictionary<string, string> Codes = new Dictionary<string, string>();
    }
}

namespace Megatrace.LogpadServer.Client
{
    public class LoginRequest
    {
        public string Logon { get; set; }
        public string Password { get; set; }
    }

    public class LoginResponse
    {
        public string Token { get; set; }
        public string Logon { get; set; }
        public string Name { get; set; }
        public string Tenant { get; set; }
        public bool IsAdmin { get; set; }
        public bool CanWrite { get; set; }
        public bool CanRead { get; set; }
        public bool IsSystemAdmin { get; set; }
    }

    public class ChangePasswordRequest
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }

    public class RegisterUserRequest
    {
        public string Logon { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }
    }

    public class InternalUsersResponse
    {
        public InternalUser[] Users { get; set; }
    }

    public class InternalUser
    {
        public string Logon { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }
        public string[] Tenants { get; set; }
    }

    public class TenantUsersResponse
    {
        public string Tenant { get; set; }
        public TenantUser[] Users { get; set; }
    }

    public class TenantUser
    {
        public string Logon { get; set; }
        public string Name { get; set; }
        public bool IsAdmin { get; set; }
        public bool CanWrite { get; set; }
        public bool CanRead { get; set; }
    }

    public class RepositoryResponse
    {
        public string Tenant { get; set; }
        public int Databases { get; set; }
        public int Files { get; set; }
        public long Bytes { get; set; }
    }
}

namespace Megatrace.LogpadServer.RestClient
{
    public class DatabaseResponse
    {
        public string Name { get; set; }
        public int Files { get; set; }
        public long Bytes { get; set; }
        public string[] CsvFields { get; set; }
        public string Separator { get; set; }
        public string Storage { get; set; }
    }

    public class ExternalDatabaseRequest
    {
        public string Database { get; set; }
        public string Storage { get; set; }
    }

    public class DatabaseCsvFieldsRequest
    {
        public string Database { get; set; }
        public string[] Fields { get; set; }
        public string Separator { get; set; }
    }

    public class DatabaseFiles
    {
        public string Database { get; set; }
        public FileMetadataResponse[] Files { get; set; }
    }

    public class FileMetadataResponse
    {
        public string Database { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public int Lines { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
    }

    public class SearchResponse
    {
        public string SearchId { get; set; }
        public int Hits { get; set; }
        public int Pages { get; set; }
        public bool Done { get; set; }
    }

    public class PageResponse
    {
        public string SearchId { get; set; }
        public int Page { get; set; }
        public SearchHit[] Hits { get; set; }
    }

    public class SearchHit
    {
        public DateTime? Timestamp { get; set; }
        public string File { get; set; }
        public int Line { get; set; }
        public string Text { get; set; }
    }

    public class SearchHints
    {
        public string Database { get; set; }
        public string[] Fields { get; set; }
    }

    public class GroupByResponse
    {
        public string GroupById { get; set; }
        public string[] Columns { get; set; }
        public object[][] Rows { get; set; }
        public bool Done { get; set; }
    }

    public class SavedSearchResult
    {
        public string Name { get; set; }
        public string Query { get; set; }
    }

    public class WidgetProfileResult
    {
        public string Name { get; set; }
        public string Profile { get; set; }
    }
}
