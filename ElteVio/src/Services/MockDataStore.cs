/*
 * Keeps items in memory, starting with a few sample items, and finds them by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElteVio.Models;

namespace ElteVio.Services
{
    public sealed class MockDataStore : IDataStore<Item>
    {
        readonly List<Item> items;

        public MockDataStore()
        {
            // Each instance starts with three sample items under new Guid ids, so the ids differ
            // from run to run.
            items = new List<Item>
            {
                new Item { Id = Guid.NewGuid().ToString(), Text = "First item", Description = "This is an item description." },
                new Item { Id = Guid.NewGuid().ToString(), Text = "Second item", Description = "This is an item description." },
                new Item { Id = Guid.NewGuid().ToString(), Text = "Third item", Description = "This is an item description." }
            };
        }

        public Task<bool> AddItemAsync(Item item)
        {
            // There is no duplicate check, so an item with an existing id is added too. Update
            // then replaces only the first match, while Delete removes all of them.
            items.Add(item);
            return Task.FromResult(true);
        }

        public Task<bool> UpdateItemAsync(Item item)
        {
            var oldItem = items.FirstOrDefault(arg => arg.Id == item.Id);
            if (oldItem == null)
                return Task.FromResult(false);
            // Replaces the item at the old index, so the list order stays the same.
            items[items.IndexOf(oldItem)] = item;
            return Task.FromResult(true);
        }

        public Task<bool> DeleteItemAsync(string id)
        {
            // True when at least one item had the id; an unknown id gives false.
            return Task.FromResult(items.RemoveAll(arg => arg.Id == id) > 0);
        }

        public Task<Item> GetItemAsync(string id)
        {
            return Task.FromResult(items.FirstOrDefault(s => s.Id == id));
        }

        public Task<IEnumerable<Item>> GetItemsAsync(bool forceRefresh = false)
        {
            // Returns a copy, so items added or removed later do not change a sequence already
            // handed out.
            return Task.FromResult<IEnumerable<Item>>(items.ToList());
        }
    }
}
