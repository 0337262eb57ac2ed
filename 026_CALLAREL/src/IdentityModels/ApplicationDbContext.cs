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
        /// Users and Roles return the inherited users and roles sets; no separate sets are created.
        /// They are typed as queries, since EF builds this code-first model from every DbSet property
        /// and rejects two sets of one entity type.
        /// </summary>
        public IQueryable<user> Users { get { return users; } }

        public IQueryable<role> Roles { get { return roles; } }
    }
}
