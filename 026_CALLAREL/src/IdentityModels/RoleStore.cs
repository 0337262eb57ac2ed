/*
 * Stores roles in the Entity Framework context the caller passes in, saving each add, removal or
 * update at once. The context is shared, so disposing the store leaves it open.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.AspNet.Identity;
using CALLAREL.LORRAZO.DAL;
using System.Data.Entity;

namespace CALLAREL.IdentityModels {
  public class RoleStore : ICallarelRoleStore 
  {
    private readonly ApplicationDbContext _db;

    public RoleStore(ApplicationDbContext db)
    {
        _db = db;
    }

    public IQueryable<role> Roles
    {
      get
      {
        return _db.roles;
      }
    }

    public virtual Task CreateAsync(role role)
    {
      if (role == null) throw new ArgumentNullException("role");

      _db.roles.Add(role);

      return _db.SaveChangesAsync();
    }

    public Task DeleteAsync(role role)
    {
      if (role == null) throw new ArgumentNullException("role");

      _db.roles.Remove(role);

      return _db.SaveChangesAsync();
    }

    public Task<role> FindByIdAsync(Guid roleId)
    {
      // FindAsync looks first at roles the context already tracks, then queries; it yields null
      // when no role has this key.
      return _db.roles.FindAsync(roleId);
    }

    public Task<role> FindByNameAsync(string roleName)
    {
      return _db.roles.FirstOrDefaultAsync(r => r.Name == roleName);
    }

    public Task UpdateAsync(role role)
    {
      if (role == null) throw new ArgumentNullException("role");

      // Marking the whole entity Modified attaches a role loaded elsewhere and writes every
      // column.
      _db.Entry(role).State = EntityState.Modified;

      return _db.SaveChangesAsync();
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // the context object is shared so dont do anything
      }
    }
  }
}
