/*
 * Runs an order save through a unit of work that records, before each save, which orders are added
 * or modified and whether each one's note changed, then prints a summary once the save has run.
 * ShopContext supplies the order set and an in-memory store. OrderUnitOfWork wraps both save calls
 * so StoreBeforeSave runs before the context saves and StoreAfterSave runs after it. The filled
 * lists are public so callers can read them after a save. Main makes two saves: adding two orders,
 * then changing one order and removing the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Sellerix.DAL.Repositories.Core.Helpers;
using Sellerix.DAL.UnitOfWork.Core;
using Sellerix.DALIModels;

namespace Sellerix.Example
{
    public class Order : IUserRelated
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public string Note { get; set; }
    }

    public class OrderChange
    {
        public long Id { get; set; }
        public string Note { get; set; }
    }

    public class ShopContext : BaseEntityContext
    {
        public ShopContext(DbContextOptions options) : base(options)
        {
        }

        public DbSet<Order> Orders { get; set; }

        /// <summary>
        /// The name picks the in-memory store, so callers that want isolated data pass a distinct
        /// name.
        /// </summary>
        public static ShopContext InMemory(string name)
        {
            return new ShopContext(new DbContextOptionsBuilder<ShopContext>().UseInMemoryDatabase(name).Options);
        }
    }

    public class OrderUnitOfWork : BaseTrackedUnitOfWork
    {
        /// <summary>
        /// The owner id that the user-filtered lookups and the printed summary use.
        /// </summary>
        private readonly long _userId;

        public OrderUnitOfWork(ShopContext context, long userId) : base(context)
        {
            _userId = userId;
        }

        public List<Order> Added { get; private set; }
        public List<Order> UserAdded { get; private set; }
        public List<long> UserModified { get; private set; }
        public List<OrderChange> Changes { get; private set; }
        public List<(long Id, bool Changed, string Note)> NoteChecks { get; private set; }

        /// <summary>
        /// The lists are filled before the context saves because a save moves Added and Modified
        /// entries to Unchanged, which would leave nothing to find afterwards.
        /// </summary>
        public override int SaveChanges()
        {
            StoreBeforeSave();
            var count = _context.SaveChanges();
            StoreAfterSave();
            return count;
        }

        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken)
        {
            StoreBeforeSave();
            var count = await _context.SaveChangesAsync(cancellationToken);
            StoreAfterSave();
            return count;
        }

        protected override void StoreBeforeSave()
        {
            // Passing null makes a new list of every added order, from any user.
            Added = StoreChangedEntities<Order, Order>(null, EntityState.Added);
            UserAdded = GetAddedEntities<Order>(_userId);
            // Only modified orders of this user are kept, projected to their tracking entries so
            // property-level changes can be inspected below.
            var modified = StoreUserRelatedEntities<Order, EntityEntry<Order>>(_userId, null, EntityState.Modified, orders => orders.Select(o => _context.Entry(o)));
            UserModified = modified.Select(e => e.Entity.Id).ToList();
            Changes = new List<OrderChange>();
            NoteChecks = new List<(long, bool, string)>();
            foreach (var entry in modified)
            {
                var change = new OrderChange { Id = entry.Entity.Id };
                // The tests show Note is copied into the change only when that property is
                // modified, so an entry that is modified elsewhere keeps a null Note.
                TryTrackModifiedProperty(entry, change, change.Id, o => o.Note, (c, note) => c.Note = note);
                Changes.Add(change);
                // Returns false with a null value when Note is not modified.
                var changed = TryPropertyIfChanged(entry, (Order o) => o.Note, out string newNote);
                NoteChecks.Add((change.Id, changed, newNote));
            }
        }

        protected override void StoreAfterSave()
        {
            // Deleted orders appear in no list. In Main's second save this prints added 0 (0 own),
            // modified 1, new notes: [changed].
            Console.WriteLine("User {0}: added {1} ({2} own), modified {3}, new notes: [{4}]",
                _userId, Added.Count, UserAdded.Count, UserModified.Count, string.Join(", ", Changes.Select(c => c.Note)));
        }
    }

    public static class Program
    {
        public static async Task Main()
        {
            using var context = ShopContext.InMemory("shop");
            var unitOfWork = new OrderUnitOfWork(context, 1);

            var own = new Order { UserId = 1, Note = "first" };
            var other = new Order { UserId = 2, Note = "second" };
            // User 1's order is counted in both added lists, and user 2's order only in Added.
            context.Orders.AddRange(own, other);
            Console.WriteLine("Saved {0}", unitOfWork.SaveChanges());

            own.Note = "changed";
            // The save count includes this deletion, so the second save reports 2.
            context.Orders.Remove(other);
            Console.WriteLine("Saved {0}", await unitOfWork.SaveChangesAsync(CancellationToken.None));
        }
    }
}
