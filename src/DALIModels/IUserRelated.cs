/*
 * Marks an entity as owned by a user through a numeric id.
 */
namespace Sellerix.DALIModels
{
    public interface IUserRelated
    {
        long UserId { get; }
    }
}
