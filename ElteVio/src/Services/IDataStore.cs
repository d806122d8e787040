/*
 * Declares an asynchronous store of items keyed by a string id, with add, update, delete, single
 * lookup and list retrieval.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElteVio.Services
{
    public interface IDataStore<T>
    {
        Task<bool> AddItemAsync(T item);
        Task<bool> UpdateItemAsync(T item);
        Task<bool> DeleteItemAsync(string id);
        Task<T> GetItemAsync(string id);
        Task<IEnumerable<T>> GetItemsAsync(bool forceRefresh = false);
    }
}
