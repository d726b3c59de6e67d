// Stand-in for the outside Megatrace library (see README and ../../../shared/STANDIN.md): sessions
// and the managers over the stored metadata.
using System;
using System.Collections.Generic;
using System.Linq;
using Megatrace.LogpadServer.Model;
using Megatrace.LogpadServer.RestClient;

namespace Megatrace.LogpadServer
{
    // The caller's "Bearer TOKEN" header, resolved to a session of LogpadApi.Api.
    public class UserAuth
    {
        private readonly string token;
        internal string Logon, Tenant;

        public UserAuth(string authorization)
        {
            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                token = authorization.Substring(7).Trim();
            }
        }

        public void AuthenticateUser()
        {
            var api = LogpadApi.Api;
            lock (api)
            {
                if (token == null || !api.Sessions.TryGetValue(token, out var session) || api.UserManager.FindUser(session.Logon) == null)
                {
                    throw new UnauthorizedAccessException("Not logged in");
                }
                Logon = session.Logon;
                Tenant = session.Tenant;
            }
        }

        public override string ToString()
        {
            LogpadApi.Session session = null;
            if (token != null) LogpadApi.Api?.Sessions.TryGetValue(token, out session);
            return session?.Logon ?? "anonymous";
        }
    }

    public class UserManager
    {
        private readonly LogpadApi api;

        internal UserManager(LogpadApi api)
        {
            this.api = api;
        }

        public UserEntity FindUser(string logon)
        {
            return api.StorageService.Data.Users.FirstOrDefault(user => string.Equals(user.Logon, logon, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class QuotaService
    {
        private readonly LogpadApi api;

        internal QuotaService(LogpadApi api)
        {
            this.api = api;
        }

        public void CreateSystemTenantQuota(string tenant)
        {
            SetQuota(tenant, -1, -1, -1);
        }

        internal void SetQuota(string tenant, int databases, int files, long bytes)
        {
            var quotas = api.StorageService.Data.Quotas;
            quotas.RemoveAll(quota => quota.Tenant == tenant);
            quotas.Add(new QuotaEntity { Tenant = tenant, MaxDatabases = databases, MaxFiles = files, MaxBytes = bytes });
            api.StorageService.Save();
        }
    }

    public class SavedSearchManager
    {
        private readonly LogpadApi api;

        internal SavedSearchManager(LogpadApi api)
        {
            this.api = api;
        }

        public void CreateSavedSearch(string tenant, string name, string query)
        {
            Put(api.StorageService.Data.SavedSearches, tenant, name, new SavedSearchResult { Name = name, Query = query }, item => item.Name);
            api.StorageService.Save();
        }

        // Adds an item to the tenant's list, replacing the one of the same name.
        internal static void Put<T>(Dictionary<string, List<T>> lists, string tenant, string name, T item, Func<T, string> nameOf)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("The name must not be empty");
            var list = TenantList(lists, tenant);
            list.RemoveAll(existing => nameOf(existing) == name);
            list.Add(item);
        }

        internal static List<T> TenantList<T>(Dictionary<string, List<T>> lists, string tenant)
        {
            if (!lists.TryGetValue(tenant, out var list)) lists[tenant] = list = new List<T>();
            return list;
        }
    }
}

namespace Megatrace.LogpadServer.Database
{
    public class DatabaseManager
    {
        private readonly LogpadApi api;

        internal DatabaseManager(LogpadApi api)
        {
            this.api = api;
        }

        public DatabaseEntity FindDatabase(string tenant, string name)
        {
            return api.StorageService.Data.Databases.FirstOrDefault(database => database.Tenant == tenant && database.Name == name);
        }
    }
}
