/*
 * Reads Entity Framework Core's change tracker to collect entities in a given state, optionally
 * only those whose UserId matches one user, and appends them, as-is or converted, to a caller's
 * list. The injected context is the only shared state. Subclasses implement the save methods and
 * the two store hooks. Property helpers check whether one tracked property is modified, hand its
 * current value to a DTO setter or an out parameter, and log it when info logging is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Sellerix.Logger;
using Sellerix.DAL.Repositories.Core.Helpers;
using Sellerix.DALIModels;

namespace Sellerix.DAL.UnitOfWork.Core
{
    public abstract class BaseTrackedUnitOfWork
    {
        protected readonly BaseEntityContext _context;

        public BaseTrackedUnitOfWork(BaseEntityContext context)
        {
            _context = context;
        }

        #region Abstract
        public abstract int SaveChanges();
        public abstract Task<int> SaveChangesAsync(CancellationToken cancellationToken);
        protected abstract void StoreBeforeSave();
        protected abstract void StoreAfterSave();
        #endregion

        #region changed_entries_properties

        /// <summary>
        /// Does nothing when the property is unmodified; otherwise passes the current value to the
        /// setter action. The logged "added" figure is the comparer's sign of new versus original:
        /// negative, zero or positive.
        /// </summary>
        protected static void TryTrackModifiedProperty<T, TId, TPropertyType, TChangedDTO>
           (EntityEntry<T> dbEntityEntry,
           TChangedDTO changedDTO,
           TId id,
           Expression<Func<T, TPropertyType>> propertyExpression,
           Action<TChangedDTO, TPropertyType> changedPropertyExpression)
           where T : class
           where TPropertyType : IComparable
        {
            var propertyEntry = dbEntityEntry.Property(propertyExpression);

            if (propertyEntry.IsModified)
            {

                var value = propertyEntry.CurrentValue;

                changedPropertyExpression(changedDTO, value);

                if (Log.ShouldLog(LogLevel.Info))
                {
                    var original = propertyEntry.OriginalValue;
                    Log.Warn("Tracked entry: {0}, id={1}, change property '{2}': new={3}, added={4}", typeof(T).Name, id, propertyEntry.Metadata.Name, value, Comparer<TPropertyType>.Default.Compare(value, original));
                }
            }
        }

        /// <summary>
        /// Selects tracked entries of TSource whose state equals the given state exactly, then
        /// delegates the merging to StoreEntities.
        /// </summary>
        public List<TResult> StoreChangedEntities<TSource, TResult>(List<TResult> changedProp, EntityState state, Func<IEnumerable<TSource>, IEnumerable<TResult>> convertor = null)
            where TSource : class
        {
            var entries = By<TSource>(state);

            if (entries == null) return changedProp;

            return StoreEntities(entries.Select(e => e.Entity), changedProp, convertor);
        }

        /// <summary>
        /// Same as StoreChangedEntities, but keeps only entries whose UserId equals the given user.
        /// </summary>
        public List<TResult> StoreUserRelatedEntities<TSource, TResult>(long userId, List<TResult> changedProp, EntityState state, Func<IEnumerable<TSource>, IEnumerable<TResult>> convertor = null)
        where TSource : class, IUserRelated
        {
            var entries = ByUser<TSource>(userId, state);

            if (entries == null) return changedProp;

            return StoreEntities(entries.Select(e => e.Entity), changedProp, convertor);
        }

        public List<TResult> StoreEntities<TSource, TResult>(IEnumerable<TSource> addedEntities, List<TResult> changeProperties, Func<IEnumerable<TSource>, IEnumerable<TResult>> convertor = null) where TSource : class
        {
            // Without a convertor the source is cast with "as", so TSource must be a reference
            // type convertible to TResult. Otherwise converted is null, and both the list
            // constructor and AddRange throw ArgumentNullException.
            IEnumerable<TResult> converted = convertor == null ? addedEntities as IEnumerable<TResult> : convertor(addedEntities);

            // A null list is replaced by a new one, so callers must use the returned list rather
            // than their original reference.
            if (changeProperties == null)
            {
                changeProperties = new List<TResult>(converted);
                return changeProperties;
            }

            changeProperties.AddRange(converted);

            return changeProperties;
        }

        protected List<T> GetAddedEntities<T>(long userId) where T : class, IUserRelated
        {
            var added = ByUser<T>(userId, EntityState.Added);

            // ToList takes a snapshot, so later tracker changes do not alter the returned list.
            return added?.Select(x => x.Entity).ToList();
        }

        protected bool TryPropertyIfChanged<T, T1, TR>(T entity, Expression<Func<T1, TR>> property, out TR value)
            where T : EntityEntry<T1>
            where T1 : class
        {
            // Property takes a lambda such as x => x.Price and resolves the matching tracked
            // property entry.
            var propertyEntry = entity.Property(property);

            if (propertyEntry.IsModified)
            {
                value = propertyEntry.CurrentValue;

                if (Log.ShouldLog(LogLevel.Info))
                {
                    var original = propertyEntry.OriginalValue;
                    Log.Info("entity = {0}, CurrentValue = {1}, OriginalValue = {2}", entity.Entity.GetType().Name, value, original);
                }

                return true;
            }
            else
            {
                // Unmodified properties yield the type's default, so callers must check the return
                // value before using the out value.
                value = default;
                return false;
            }
        }

        #endregion

        #region ChangeTracker

        /// <summary>
        /// Filtering happens during enumeration, so the tracker is read only when the result is
        /// enumerated.
        /// </summary>
        private IEnumerable<EntityEntry<T>> ByUser<T>(long userId, EntityState state) where T : class, IUserRelated
            => By<T>(state).Where(e => e.Entity.UserId == userId);

        private IEnumerable<EntityEntry<T>> By<T>(EntityState state) where T : class
            => _context.ChangeTracker.Entries<T>().Where(e => e.State == state);

        #endregion
    }
}
