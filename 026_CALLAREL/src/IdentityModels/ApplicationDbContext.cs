using System.Data.Entity;
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.IdentityModels
{
    public class ApplicationDbContext : callarelEntities
    {
        static ApplicationDbContext()
        {
            Database.SetInitializer<ApplicationDbContext>(null);
        }

        public ApplicationDbContext() : base()
        {
        }

        public static ApplicationDbContext Create()
        {
            return new ApplicationDbContext();
        }

        /// <summary>
        /// Users and Roles return the inherited users and roles sets; no separate sets are created.
        /// </summary>
        public DbSet<user> Users { get { return users; } }

        public DbSet<role> Roles { get { return roles; } }
    }
}
