using System.Data.Entity;
using System.Linq;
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
        /// Users and Roles return the inherited users and roles sets; no separate sets are created
        /// (typed as queries: EF refuses a second DbSet property for the same entity type).
        /// </summary>
        public IQueryable<user> Users { get { return users; } }

        public IQueryable<role> Roles { get { return roles; } }
    }
}
