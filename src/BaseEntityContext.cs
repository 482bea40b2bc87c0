/*
 * A DbContext base that only passes its options on.
 */
using Microsoft.EntityFrameworkCore;

namespace Sellerix.DAL.Repositories.Core.Helpers
{
    public class BaseEntityContext : DbContext
    {
        public BaseEntityContext(DbContextOptions options) : base(options)
        {
        }
    }
}
