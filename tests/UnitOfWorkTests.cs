/*
 * Checks the order unit of work and its logging against in-memory stores. A shared helper saves
 * three orders and then leaves pending changes. Each test then drives a save or calls the base
 * helpers directly. The log tests capture standard error to read what tracking wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Sellerix.Example;
using Sellerix.Logger;
using Xunit;

namespace Sellerix.Tests
{
    public class UnitOfWorkTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID name gives each test its own
        /// empty store.
        /// </summary>
        private readonly ShopContext _context = ShopContext.InMemory(Guid.NewGuid().ToString());

        // Saves orders of users 1 and 2 and a second of user 1, changes the first two notes and
        // marks the second order of user 1 modified with its note unchanged.
        internal static OrderUnitOfWork SaveThenChangeNotes(ShopContext context)
        {
            var unitOfWork = new OrderUnitOfWork(context, 1);
            var own = new Order { UserId = 1, Note = "first" };
            var other = new Order { UserId = 2, Note = "second" };
            var unchanged = new Order { UserId = 1, Note = "same" };
            context.Orders.AddRange(own, other, unchanged);
            // The tests rely on this save giving ids 1, 2 and 3 in the order the orders were
            // added.
            unitOfWork.SaveChanges();
            own.Note = "changed";
            other.Note = "changed too";
            // This marks the entry Modified while leaving its Note unmodified, which is the case
            // the negative checks use.
            context.Entry(unchanged).Property(o => o.UserId).IsModified = true;
            return unitOfWork;
        }

        [Fact]
        public async Task BothSavesReturnTheCountAndFillTheListsBeforeSaving()
        {
            var unitOfWork = SaveThenChangeNotes(_context);
            // Added still holds the three orders from the first save until the next save refills
            // it.
            Assert.Equal(3, unitOfWork.Added.Count);

            // The three modified orders are counted. StoreBeforeSave reran first, so Added is now
            // empty.
            Assert.Equal(3, await unitOfWork.SaveChangesAsync(CancellationToken.None));
            Assert.Empty(unitOfWork.Added);
            // Id 2 is left out because it belongs to user 2.
            Assert.Equal(new[] { 1L, 3L }, unitOfWork.UserModified.OrderBy(id => id));

            _context.Orders.Add(new Order { UserId = 1 });
            // After the previous save every entry is Unchanged, so only the new order counts.
            Assert.Equal(1, unitOfWork.SaveChanges());
        }

        [Fact]
        public void StoreChangedEntitiesMakesAListOrAppendsToTheGivenOne()
        {
            var unitOfWork = SaveThenChangeNotes(_context);
            // With a null list, the result is a new list of all three modified orders across both
            // users.
            Assert.Equal(3, unitOfWork.StoreChangedEntities<Order, Order>(null, EntityState.Modified).Count);

            var given = new List<string> { "kept" };
            var returned = unitOfWork.StoreChangedEntities<Order, string>(given, EntityState.Modified, orders => orders.Select(o => o.Note));
            // A list that is passed in is appended to and returned as the same instance, so "kept"
            // survives.
            Assert.Same(given, returned);
            Assert.Equal(new[] { "changed", "changed too", "kept", "same" }, given.OrderBy(note => note));
        }

        [Fact]
        public void StoreUserRelatedEntitiesLeavesOutOtherUsers()
        {
            // Filtering by user 2 keeps only the other user's order.
            var notes = SaveThenChangeNotes(_context).StoreUserRelatedEntities<Order, string>(2, null, EntityState.Modified, orders => orders.Select(o => o.Note));
            Assert.Equal(new[] { "changed too" }, notes);
        }

        [Fact]
        public void GetAddedEntitiesHoldsOnlyTheUsersAddedOrders()
        {
            Assert.Equal(new[] { 1L, 3L }, SaveThenChangeNotes(_context).UserAdded.Select(o => o.Id));
        }

        [Fact]
        public void TryPropertyIfChangedGivesTheValueOnlyForAModifiedProperty()
        {
            var unitOfWork = SaveThenChangeNotes(_context);
            // Saving runs StoreBeforeSave, which fills NoteChecks for user 1's two modified
            // orders.
            unitOfWork.SaveChanges();

            Assert.Equal(new[] { (1L, true, "changed"), (3L, false, (string)null) }, unitOfWork.NoteChecks.OrderBy(c => c.Id));
        }
    }

    public class LogTests
    {
        /// <summary>
        /// Each test gets a fresh store and a unit of work with pending changes.
        /// </summary>
        private readonly OrderUnitOfWork _unitOfWork = UnitOfWorkTests.SaveThenChangeNotes(ShopContext.InMemory(Guid.NewGuid().ToString()));

        private static string ErrorOutputOf(Action action)
        {
            var original = Console.Error;
            var writer = new StringWriter();
            Console.SetError(writer);
            try
            {
                action();
            }
            finally
            {
                // The finally block restores the real stream even if the action throws.
                Console.SetError(original);
            }
            return writer.ToString();
        }

        [Fact]
        public void TryTrackModifiedPropertyCopiesAndLogsOnlyAModifiedProperty()
        {
            var error = ErrorOutputOf(() => _unitOfWork.SaveChanges());

            Assert.Contains("Tracked entry: Order, id=1, change property 'Note': new=changed", error);
            // Order 3 is modified, but its Note is not, so nothing is logged for it.
            Assert.DoesNotContain("id=3", error);
            Assert.Equal(new[] { "changed", null }, _unitOfWork.Changes.OrderBy(c => c.Id).Select(c => c.Note));

            // After the save every order is Unchanged. Clearing each note makes Note modified on
            // the next save, including for order 3.
            _unitOfWork.StoreChangedEntities<Order, Order>(null, EntityState.Unchanged).ForEach(o => o.Note = null);
            Assert.Contains("id=3, change property 'Note': new=, added=-1", ErrorOutputOf(() => _unitOfWork.SaveChanges()));
        }

        [Fact]
        public void NothingIsWrittenBelowTheLogLevel()
        {
            // Level is static, so it is reset in finally to keep other tests logging at Info.
            Log.Level = LogLevel.Warn;
            try
            {
                Assert.Equal(string.Empty, ErrorOutputOf(() => _unitOfWork.SaveChanges()));
            }
            finally
            {
                Log.Level = LogLevel.Info;
            }
        }
    }
}
