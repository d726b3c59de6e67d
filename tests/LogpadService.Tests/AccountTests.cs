/*
 * Runs account scenarios against the service through its HTTP API: logins and tokens, password
 * changes, the public properties, the system admin's list of users, quota and repository counts,
 * and rights that one tenant owner grants to another. Most tests make fresh accounts with
 * service.NewTenant and work only in those. The admin account, which logs in with admin-password,
 * is the one account that several tests share.
 */
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LogpadService.Tests
{
    /// <summary>
    /// Because the class is in the "service" collection, xUnit never runs it in parallel with the
    /// other classes of that collection.
    /// </summary>
    [Collection("service")]
    public class AccountTests
    {
        private readonly ServiceFixture service;

        public AccountTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Builds the JSON body that Login expects, with the two property names the service reads.
        /// </summary>
        private static string Body(string logon, string password) => new JObject { ["Logon"] = logon, ["Password"] = password }.ToString();

        [Fact]
        public void LoginGivesASessionOfTheUsersOwnTenant()
        {
            // The admin lands in a tenant named like its logon and is a system admin. Databases
            // accepts the returned token at once and must list at least one database.
            var login = service.Api("POST", "Login", body: Body("admin", "admin-password"));
            Assert.Equal("admin", (string)login["Tenant"]);
            Assert.True((bool)login["IsSystemAdmin"]);
            Assert.NotEmpty(service.Api("GET", "Databases", (string)login["Token"]));
        }

        [Fact]
        public void WrongLoginsTokensAndRightsAreRefused()
        {
            // Each call is refused for a different reason: a wrong password, an empty body, no
            // token at all, a token that no session knows, and a plain tenant owner asking for the
            // system admin's user list.
            service.Api("POST", "Login", body: Body("admin", "wrong"), status: HttpStatusCode.Unauthorized);
            service.Api("POST", "Login", body: "", status: HttpStatusCode.BadRequest);
            service.Api("GET", "Databases", status: HttpStatusCode.Unauthorized);
            service.Api("GET", "Databases", "no-such-token", status: HttpStatusCode.Unauthorized);
            service.Api("GET", "InternalUsers", service.Login(service.NewTenant(), "secret"), status: HttpStatusCode.Unauthorized);
        }

        [Fact]
        public void ChangePasswordReplacesTheOldOne()
        {
            var logon = service.NewTenant("old");
            var token = service.Login(logon, "old");
            // A wrong old password is refused and leaves the password as it was, since "old" still
            // works in the next call. After the change, only the new password logs in.
            service.Api("POST", "ChangePassword", token, "{\"OldPassword\":\"wrong\",\"NewPassword\":\"x\"}", HttpStatusCode.Unauthorized);
            service.Api("POST", "ChangePassword", token, "{\"OldPassword\":\"old\",\"NewPassword\":\"new\"}");
            service.Login(logon, "new");
            service.Api("POST", "Login", body: Body(logon, "old"), status: HttpStatusCode.Unauthorized);
        }

        [Fact]
        public void PropertiesFollowTheSettings()
        {
            // No token is passed, so the properties can be read without logging in. All three
            // flags are expected to be true.
            var properties = service.Api("GET", "LogpadProperties");
            Assert.True((bool)properties["IsSelfHosted"]);
            Assert.True((bool)properties["CanSignUp"]);
            Assert.True((bool)properties["AzureADConfigured"]);
        }

        [Fact]
        public void SystemAdminManagesInternalUsers()
        {
            var admin = service.Login("admin", "admin-password");
            var logon = service.NewTenant();
            // A new tenant owner appears in the system admin's list with exactly one tenant, the
            // one named like its logon.
            var user = service.Api("GET", "InternalUsers", admin)["Users"].Single(u => (string)u["Logon"] == logon);
            Assert.Equal(new[] { logon }, user["Tenants"].Values<string>());

            // The admin sets a new password through the query string without knowing the old one,
            // and the login that follows proves it took effect.
            service.Api("POST", "ResetInternalUserPassword?email=" + logon + "&password=reset", admin);
            service.Login(logon, "reset");

            // The admin may not delete its own account. Deleting the new user ends its logins and
            // removes it from the list.
            service.Api("POST", "_delete/InternalUser?email=admin", admin, status: HttpStatusCode.BadRequest);
            service.Api("POST", "_delete/InternalUser?email=" + logon, admin);
            service.Api("POST", "Login", body: Body(logon, "reset"), status: HttpStatusCode.Unauthorized);
            Assert.DoesNotContain(service.Api("GET", "InternalUsers", admin)["Users"], u => (string)u["Logon"] == logon);
        }

        [Fact]
        public void RepositoriesAndQuotaCountWhatIsStored()
        {
            // This tenant starts with no database, so after these two calls it holds exactly one
            // database and one file. The file is 24 bytes: 19 for the timestamp, one space, 3 for
            // "one" and 1 for the newline.
            var logon = service.NewTenant();
            var token = service.Login(logon, "secret");
            service.Api("POST", "Database?database=app", token);
            service.Api("POST", "File?database=app&path=a.log", token, "2026-01-01 10:00:00 one\n");

            var quota = service.Api("GET", "Quota", token);
            Assert.Equal(new[] { 1L, 1L, 24L }, new[] { quota["Databases"], quota["Files"], quota["Bytes"] }.Select(v => (long)v));
            Assert.True((long)quota["MaxBytes"] > 0);
            // The system admin's quota is unlimited and is reported as -1, while a plain tenant
            // gets a positive byte limit.
            Assert.Equal(-1, (long)service.Api("GET", "Quota", service.Login("admin", "admin-password"))["MaxBytes"]);

            // The system admin's repository list must report the same three counts for this tenant
            // as the tenant's own Quota call.
            var row = service.Api("GET", "Admin/Repositories", service.Login("admin", "admin-password")).Single(r => (string)r["Tenant"] == logon);
            Assert.Equal(new[] { 1L, 1L, 24L }, new[] { row["Databases"], row["Files"], row["Bytes"] }.Select(v => (long)v));
        }

        [Fact]
        public void TenantAdminGrantsAndRemovesRights()
        {
            var owner = service.NewTenant();
            var guest = service.NewTenant();
            var ownerToken = service.Login(owner, "secret");
            var guestToken = service.Login(guest, "secret");

            // The owner grants the guest read-only rights in the owner's tenant. The rest of the
            // test checks those rights from both accounts.
            service.Api("POST", "TenantUser?email=" + guest + "&isAdmin=false&canWrite=false&canRead=true", ownerToken);
            var users = service.Api("GET", "TenantUsers", ownerToken)["Users"];
            // Ordering on l != owner puts the owner first, so the list must hold exactly the owner
            // followed by the guest.
            Assert.Equal(new[] { owner, guest }, users.Select(u => (string)u["Logon"]).OrderBy(l => l != owner));

            // ChangeTenant gives the guest a second token for the owner's tenant, and that token
            // carries the rights just granted.
            var session = service.Api("POST", "ChangeTenant?tenant=" + owner, guestToken);
            Assert.Equal(new[] { false, false, true }, new[] { session["IsAdmin"], session["CanWrite"], session["CanRead"] }.Select(v => (bool)v));
            var guestInOwner = (string)session["Token"];
            service.Api("GET", "Databases", guestInOwner);
            // With read-only rights the guest can list databases but cannot create one or raise
            // its own rights.
            service.Api("POST", "Database?database=x", guestInOwner, status: HttpStatusCode.Unauthorized);
            service.Api("POST", "TenantUser?email=" + guest + "&isAdmin=true&canWrite=true&canRead=true", guestInOwner, status: HttpStatusCode.Unauthorized);
            // The owner cannot remove itself, and rights cannot be granted to a logon that has no
            // account.
            service.Api("POST", "_delete/TenantUser?email=" + owner, ownerToken, status: HttpStatusCode.BadRequest);
            service.Api("POST", "TenantUser?email=nobody@example.com&isAdmin=false&canWrite=false&canRead=true", ownerToken, status: HttpStatusCode.BadRequest);

            // Removing the guest also invalidates the token it already holds, not just future
            // ChangeTenant calls.
            service.Api("POST", "_delete/TenantUser?email=" + guest, ownerToken);
            service.Api("GET", "Databases", guestInOwner, status: HttpStatusCode.Unauthorized);
            service.Api("POST", "ChangeTenant?tenant=" + owner, guestToken, status: HttpStatusCode.Unauthorized);
        }
    }
}
