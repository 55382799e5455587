/*
 * Declares a string key-value store with set, get, remove and clear.
 */
namespace WebClientEngine
{
    public interface ILocalStorage
    {
        void setItem(string key, string value);
        string getItem(string key);
        void removeItem(string key);
        void clear();
    }
}
