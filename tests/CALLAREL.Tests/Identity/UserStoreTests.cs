/*
 * Runs sign-in and user administration through ASP.NET Identity's UserManager and the
 * CallarelUserStore classes against the seeded database. The tests check the seeded admin's
 * password and claims, edit a user's role, e-mail and lockout, and delete a user while passing its
 * templates to another user. Each phase opens its own ApplicationDbContext, so the checks read
 * what was saved rather than what an earlier context still tracks. Created users get random names
 * so that repeated runs do not clash with earlier rows.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using CALLAREL.IdentityModels;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.Web.Models.Identity;
using Microsoft.AspNet.Identity;
using Xunit;

namespace CALLAREL.Tests.Identity
{
    /// <summary>
    /// Sign-in and user administration through CallarelUserStore against db/callarel.sql on the local MariaDB.
    /// </summary>
    public class UserStoreTests
    {
        [Fact]
        public async Task SeededAdminSignsInAsAnAdministrator()
        {
            using (var db = new ApplicationDbContext())
            using (var manager = new UserManager<user, Guid>(new CallarelUserStore(db)))
            {
                // A wrong password gives null rather than an exception.
                Assert.Null(await manager.FindAsync("admin", "Callarel-admin2"));
                var admin = await manager.FindAsync("admin", "Callarel-admin1");

                // The principal is built from the user's generated claims identity, and IsAdmin
                // and GetUserIdAsGuid read their answers from those claims.
                var principal = new ClaimsPrincipal(await admin.GenerateUserIdentityAsync(manager));

                Assert.True(principal.IsAdmin());
                Assert.Equal(admin.Id, principal.Identity.GetUserIdAsGuid());
            }
        }

        [Fact]
        public async Task EditingAUserRemovesAnUntickedRoleAndSavesTheOtherChanges()
        {
            // "user" plus the first 12 hex digits of a new Guid.
            var name = "user" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Guid userId;
            using (var db = new ApplicationDbContext())
            using (var manager = new UserManager<user, Guid>(new CallarelUserStore(db)))
            {
                var created = new user { Id = Guid.NewGuid(), user_name = name, email = name + "@localhost" };
                Assert.True((await manager.CreateAsync(created, "secret-1")).Succeeded);
                // Both role names must exist in the seed data for the user to be added to them.
                manager.AddToRoles(created.Id, "Scientist", "Technician");
                userId = created.Id;
            }

            // As Config/User Edit does: the role unticked, then the e-mail and the lockout saved.
            using (var db = new ApplicationDbContext())
            {
                // A fresh context and the slim store carry out the edit, apart from the one that
                // created the user.
                var store = new CallarelUserStore_Slim(db);
                var user = await store.FindByIdAsync(userId);
                await store.RemoveFromRoleAsync(user, "Technician");
                await store.SetEmailAsync(user, "new-" + name + "@localhost");
                user.lockout_enabled = true;
                // UpdateAsync saves the e-mail and lockout changes. The role removal is checked
                // separately after the block.
                await store.UpdateAsync(user);
            }

            using (var db = new ApplicationDbContext())
            {
                var user = db.users.Single(u => u.Id == userId);
                // Only the role left ticked remains.
                Assert.Equal(new[] { "Scientist" }, db.user_role.Where(r => r.user_id == userId).Select(r => r.role.role_name).ToArray());
                Assert.Equal("new-" + name + "@localhost", user.email);
                Assert.True(user.lockout_enabled);
            }
        }

        [Fact]
        public async Task DeletingAUserHandsItsTemplatesToTheGivenUser()
        {
            var name = "user" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var templateId = Guid.NewGuid();
            Guid userId, adminId;
            using (var db = new ApplicationDbContext())
            using (var manager = new UserManager<user, Guid>(new CallarelUserStore(db)))
            {
                var created = new user { Id = Guid.NewGuid(), user_name = name, email = name + "@localhost" };
                Assert.True((await manager.CreateAsync(created, "secret-1")).Succeeded);
                manager.AddToRoles(created.Id, "Scientist");
                // The added claim gives the user a user_claim row that the delete has to remove.
                manager.AddClaim(created.Id, new Claim("http://schemas.renvaria.dalmelia.gov/identity/claims/shipid", "1"));
                // A template owned by the new user. Its ids of 1 refer to seeded rows.
                db.template.Add(new template { template_id = templateId, template_type_id = 1, ship_id = 1, owner_id = created.Id, other_permission_id = 1 });
                db.SaveChanges();
                userId = created.Id;
                adminId = db.users.Single(u => u.user_name == "admin").Id;
            }

            using (var db = new ApplicationDbContext())
                await new CallarelUserStore(db).DeleteAsync(userId, adminId);

            using (var db = new ApplicationDbContext())
            {
                var template = db.template.Find(templateId);
                Assert.Equal(adminId, template.owner_id);
                // The user row and every user_role and user_claim row of the user must be gone.
                Assert.False(db.users.Any(u => u.Id == userId) || db.user_role.Any(r => r.user_id == userId) || db.user_claim.Any(c => c.user_id == userId));
                // The template now belongs to the admin and would otherwise remain, so the test
                // removes it.
                db.template.Remove(template);
                db.SaveChanges();
            }
        }
    }
}
