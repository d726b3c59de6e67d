// Stand-in for the outside Megatrace library (see README and ../../../shared/STANDIN.md): the server
// API. This part: set-up, users, tenants, sessions, sign-up and reset.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using System.Security.Cryptography;
using Megatrace.LogpadServer.Client;
using Megatrace.LogpadServer.Database;
using Megatrace.LogpadServer.Email;
using Megatrace.LogpadServer.Model;
using Megatrace.LogpadServer.Model.Storage;
using Megatrace.LogpadServer.Search;

namespace Megatrace.LogpadServer
{
    // Every public member that touches state is synchronized on the instance.
    public partial class LogpadApi : IDisposable
    {
        internal class Session
        {
            internal string Logon, Tenant;
        }

        private static readonly Func<Rights, bool> CanRead = rights => rights.CanRead;
        private static readonly Func<Rights, bool> CanWrite = rights => rights.CanWrite;
        private static readonly Func<Rights, bool> IsAdmin = rights => rights.IsAdmin;

        public static LogpadApi Api { get; set; }

        public string SystemTenant { get; set; }
        public bool IsSelfHosted { get; set; }
        public bool CanSignUp { get; set; }
        public FileRepository FileRepository { get; set; }
        public StorageService StorageService { get; set; }
        public Prefetcher Prefetcher { get; set; }
        public EmailSender EmailSender { get; set; }
        public TemplateEmailSender TemplateEmailSender { get; set; }
        public RegistrationEmailSender RegistrationEmailSender { get; set; }
        public AzureADAuthorizationService AzureADAuthorizationService { get; set; }
        public UserManager UserManager { get; }
        public QuotaService QuotaService { get; }
        public SavedSearchManager SavedSearchManager { get; }
        public DatabaseManager DatabaseManager { get; }

        internal readonly ConcurrentDictionary<string, Session> Sessions = new ConcurrentDictionary<string, Session>();
        private Store Store => StorageService.Data;

        public LogpadApi()
        {
            UserManager = new UserManager(this);
            QuotaService = new QuotaService(this);
            SavedSearchManager = new SavedSearchManager(this);
            DatabaseManager = new DatabaseManager(this);
        }

        [MethodImpl(Synchronized)]
        public void Dispose()
        {
            searches.Clear();
            exports.Clear();
            groupBys.Clear();
        }

        // Authenticates the caller and checks its right in the session's tenant, which it returns.
        private string Check(UserAuth auth, Func<Rights, bool> right)
        {
            auth.AuthenticateUser();
            if (!UserManager.FindUser(auth.Logon).Rights.TryGetValue(auth.Tenant, out var rights) || !right(rights))
            {
                throw new UnauthorizedAccessException("Access denied");
            }
            return auth.Tenant;
        }

        private void CheckSystemAdmin(UserAuth auth)
        {
            auth.AuthenticateUser();
            if (!IsSystemAdmin(UserManager.FindUser(auth.Logon))) throw new UnauthorizedAccessException("Access denied");
        }

        private bool IsSystemAdmin(UserEntity user) => user.Rights.TryGetValue(SystemTenant, out var rights) && rights.IsAdmin;

        private UserEntity ExistingUser(string logon) => UserManager.FindUser(logon) ?? throw new ArgumentException("Unknown user " + logon);

        private static string RandomHex(int bytes)
        {
            var data = new byte[bytes];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
            return BitConverter.ToString(data).Replace("-", "");
        }

        private static string Hash(string password, string salt)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password ?? "", Convert.FromBase64String(salt), 10000))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }

        private void SetPassword(UserEntity user, string password)
        {
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("The password must not be empty");
            user.Salt = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            user.Hash = Hash(password, user.Salt);
        }

        private LoginResponse OpenSession(UserEntity user, string tenant)
        {
            if (tenant == null || !user.Rights.TryGetValue(tenant, out var rights)) throw new UnauthorizedAccessException("No rights in tenant " + tenant);
            var token = RandomHex(16);
            Sessions[token] = new Session { Logon = user.Logon, Tenant = tenant };
            return new LoginResponse
            {
                Token = token, Logon = user.Logon, Name = user.Name, Tenant = tenant,
                IsAdmin = rights.IsAdmin, CanWrite = rights.CanWrite, CanRead = rights.CanRead, IsSystemAdmin = IsSystemAdmin(user)
            };
        }

        // Makes the user and the tenant named like its logon, with all rights for its owner.
        [MethodImpl(Synchronized)]
        public void CreateUser(string logon, string password, string name, string company)
        {
            if (string.IsNullOrWhiteSpace(logon)) throw new ArgumentException("The logon must not be empty");
            if (UserManager.FindUser(logon) != null) throw new ArgumentException("The user already exists: " + logon);
            var user = new UserEntity { Logon = logon, Name = name, Company = company };
            SetPassword(user, password);
            user.Rights[logon] = new Rights { IsAdmin = true, CanWrite = true, CanRead = true };
            Store.Users.Add(user);
            QuotaService.SetQuota(logon, 100, 100000, 100L << 30);
        }

        public object LogpadProperties()
        {
            return new PropertiesResponse { IsSelfHosted = IsSelfHosted, CanSignUp = CanSignUp, AzureADConfigured = AzureADAuthorizationService != null };
        }

        internal class PropertiesResponse
        {
            public bool IsSelfHosted { get; set; }
            public bool CanSignUp { get; set; }
            public bool AzureADConfigured { get; set; }
        }

        [MethodImpl(Synchronized)]
        public LoginResponse Login(LoginRequest request)
        {
            if (string.IsNullOrEmpty(request?.Logon)) throw new ArgumentException("The logon is missing");
            var user = UserManager.FindUser(request.Logon);
            if (user == null || user.Hash != Hash(request.Password, user.Salt)) throw new UnauthorizedAccessException("Wrong logon or password");
            return OpenSession(user, user.Logon);
        }

        [MethodImpl(Synchronized)]
        public LoginResponse AzureLogin(string code, string replyUrl)
        {
            if (AzureADAuthorizationService == null) throw new UnauthorizedAccessException("Directory sign-in is not configured");
            var account = AzureADAuthorizationService.SignedInAccount(code);
            var user = UserManager.FindUser(account) ?? throw new UnauthorizedAccessException("Unknown user " + account);
            return OpenSession(user, user.Logon);
        }

        [MethodImpl(Synchronized)]
        public LoginResponse ChangePassword(UserAuth auth, ChangePasswordRequest request)
        {
            auth.AuthenticateUser();
            var user = UserManager.FindUser(auth.Logon);
            if (request == null) throw new ArgumentException("The request is missing");
            if (user.Hash != Hash(request.OldPassword, user.Salt)) throw new UnauthorizedAccessException("Wrong password");
            SetPassword(user, request.NewPassword);
            StorageService.Save();
            return OpenSession(user, auth.Tenant);
        }

        [MethodImpl(Synchronized)]
        public LoginResponse ChangeTenant(UserAuth auth, string tenant)
        {
            auth.AuthenticateUser();
            return OpenSession(UserManager.FindUser(auth.Logon), tenant);
        }

        private InternalUsersResponse InternalUsers()
        {
            return new InternalUsersResponse
            {
                Users = Store.Users.Select(user => new InternalUser { Logon = user.Logon, Name = user.Name, Company = user.Company, Tenants = user.Rights.Keys.ToArray() }).ToArray()
            };
        }

        [MethodImpl(Synchronized)]
        public InternalUsersResponse GetInternalUsers(UserAuth auth)
        {
            CheckSystemAdmin(auth);
            return InternalUsers();
        }

        [MethodImpl(Synchronized)]
        public InternalUsersResponse CreateTenant(UserAuth auth, string logon, string password, string name)
        {
            CheckSystemAdmin(auth);
            CreateUser(logon, password, name, null);
            return InternalUsers();
        }

        [MethodImpl(Synchronized)]
        public InternalUsersResponse ResetInternalUserPassword(UserAuth auth, string logon, string password)
        {
            CheckSystemAdmin(auth);
            SetPassword(ExistingUser(logon), password);
            StorageService.Save();
            return InternalUsers();
        }

        // Removes the user with its tenant and the tenant's databases.
        [MethodImpl(Synchronized)]
        public void RemoveInternalUser(UserAuth auth, string logon)
        {
            CheckSystemAdmin(auth);
            var user = ExistingUser(logon);
            if (user.Logon == SystemTenant) throw new ArgumentException("The system tenant's owner can't be removed");
            Store.Users.Remove(user);
            Store.Users.ForEach(other => other.Rights.Remove(user.Logon));
            Store.Quotas.RemoveAll(quota => quota.Tenant == user.Logon);
            Store.Databases.Where(database => database.Tenant == user.Logon).ToList().ForEach(RemoveDatabase);
            StorageService.Save();
        }

        [MethodImpl(Synchronized)]
        public TenantUsersResponse GetTenantUsers(UserAuth auth)
        {
            var tenant = Check(auth, IsAdmin);
            return new TenantUsersResponse
            {
                Tenant = tenant,
                Users = Store.Users.Where(user => user.Rights.ContainsKey(tenant)).Select(user => new TenantUser
                {
                    Logon = user.Logon, Name = user.Name,
                    IsAdmin = user.Rights[tenant].IsAdmin, CanWrite = user.Rights[tenant].CanWrite, CanRead = user.Rights[tenant].CanRead
                }).ToArray()
            };
        }

        // Grants rights in the session's tenant to an existing user; the last argument is not used.
        [MethodImpl(Synchronized)]
        public void AddTenantUser(UserAuth auth, string email, bool isAdmin, bool canWrite, bool canRead, string unused)
        {
            var tenant = Check(auth, IsAdmin);
            ExistingUser(email).Rights[tenant] = new Rights { IsAdmin = isAdmin, CanWrite = canWrite, CanRead = canRead };
            StorageService.Save();
        }

        [MethodImpl(Synchronized)]
        public void RemoveTenantUser(UserAuth auth, string email)
        {
            var tenant = Check(auth, IsAdmin);
            var user = ExistingUser(email);
            if (user.Logon == tenant) throw new ArgumentException("The tenant's owner can't be removed");
            user.Rights.Remove(tenant);
            StorageService.Save();
        }

        [MethodImpl(Synchronized)]
        public QuotaEntity GetQuota(UserAuth auth)
        {
            var tenant = Check(auth, CanRead);
            var quota = Store.Quotas.First(q => q.Tenant == tenant);
            var usage = Usage(tenant);
            return new QuotaEntity
            {
                Tenant = tenant, MaxDatabases = quota.MaxDatabases, MaxFiles = quota.MaxFiles, MaxBytes = quota.MaxBytes,
                Databases = usage.Databases, Files = usage.Files, Bytes = usage.Bytes
            };
        }

        [MethodImpl(Synchronized)]
        public RepositoryResponse[] AdminGetRepositories(UserAuth auth)
        {
            CheckSystemAdmin(auth);
            return Store.Users.Select(user => Usage(user.Logon)).ToArray();
        }

        // What the tenant stores now.
        private RepositoryResponse Usage(string tenant)
        {
            var files = TenantDatabases(tenant).SelectMany(database => database.Files).ToList();
            return new RepositoryResponse { Tenant = tenant, Databases = TenantDatabases(tenant).Count(), Files = files.Count, Bytes = files.Sum(file => file.Size) };
        }

        private void CheckSignUp()
        {
            if (!CanSignUp) throw new UnauthorizedAccessException("Sign-up is disabled");
        }

        private string NewCode(string kind, string email)
        {
            var code = RandomHex(8);
            Store.Codes[kind + email.ToLowerInvariant()] = code;
            StorageService.Save();
            return code;
        }

        // Throws unless the code is the one sent for the e-mail; a code is used once.
        private void CheckCode(string kind, string email, string code, bool use)
        {
            var key = kind + (email ?? "").ToLowerInvariant();
            if (string.IsNullOrEmpty(code) || !Store.Codes.TryGetValue(key, out var sent) || sent != code) throw new ArgumentException("Invalid code");
            if (use)
            {
                Store.Codes.Remove(key);
                StorageService.Save();
            }
        }

        [MethodImpl(Synchronized)]
        public void SignupActivate(string email)
        {
            CheckSignUp();
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@")) throw new ArgumentException("Invalid e-mail " + email);
            if (UserManager.FindUser(email) != null) throw new ArgumentException("The user already exists: " + email);
            RegistrationEmailSender.Send(email, NewCode("signup:", email));
        }

        [MethodImpl(Synchronized)]
        public void SignupCanRegister(string email, string code)
        {
            CheckSignUp();
            CheckCode("signup:", email, code, false);
        }

        [MethodImpl(Synchronized)]
        public void SignupRegister(RegisterUserRequest request, string code)
        {
            CheckSignUp();
            CheckCode("signup:", request?.Logon, code, false);
            CreateUser(request.Logon, request.Password, request.Name, request.Company);
            CheckCode("signup:", request.Logon, code, true);
        }

        [MethodImpl(Synchronized)]
        public void RequestResetPassword(string email)
        {
            CheckSignUp();
            var user = ExistingUser(email);
            TemplateEmailSender.SendReset(user.Logon, NewCode("reset:", user.Logon));
        }

        [MethodImpl(Synchronized)]
        public void CanResetPassword(string email, string code)
        {
            CheckSignUp();
            CheckCode("reset:", email, code, false);
        }

        [MethodImpl(Synchronized)]
        public void ResetPassword(string logon, string code, string password)
        {
            CheckSignUp();
            CheckCode("reset:", logon, code, false);
            SetPassword(ExistingUser(logon), password);
            CheckCode("reset:", logon, code, true);
        }
    }
}
