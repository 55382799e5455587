/*
 * Keeps localStorage items in a dictionary that is loaded lazily from one file and rewritten whole
 * after each change. Every public member takes the instance lock and touches Items, which loads
 * the file on first use. When a member has changed something, it then calls Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace WebClientEngine
{
    /// <summary>
    /// The ILocalStorage members. Items are kept across runs in a file in the user's
    /// application-data folder, one escaped key=value pair a line, written after each change.
    /// </summary>
    public partial class LocalStorage
    {
        /// <summary>
        /// Null until the first Items access; after that only the in-memory copy is read, so
        /// changes made by another instance show only in a fresh LocalStorage.
        /// </summary>
        private Dictionary<string, string> _items = null;

        private static string StorageFile
        {
            get
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WebClientEngine"), "localStorage.txt");
            }
        }

        public void setItem(string key, string value)
        {
            lock (this)
            {
                Items[key] = value;
                Save();
            }
        }

        /// <summary>
        /// Null for a key never set, as in the browser.
        /// </summary>
        public string getItem(string key)
        {
            lock (this)
            {
                string value;
                return Items.TryGetValue(key, out value) ? value : null;
            }
        }

        public void removeItem(string key)
        {
            lock (this)
            {
                // Removing an absent key writes nothing.
                if (Items.Remove(key))
                {
                    Save();
                }
            }
        }

        public void clear()
        {
            lock (this)
            {
                Items.Clear();
                Save();
            }
        }

        private Dictionary<string, string> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new Dictionary<string, string>();
                    if (File.Exists(StorageFile))
                    {
                        foreach (string line in File.ReadAllLines(StorageFile))
                        {
                            // Keys and values are escaped on save, so an '=' or a newline in them
                            // (as in key 'a=b', value 'x\ny=z') never splits a line; lines that
                            // are not two parts are skipped.
                            string[] pair = line.Split('=');
                            if (pair.Length == 2)
                            {
                                _items[WebUtility.UrlDecode(pair[0])] = WebUtility.UrlDecode(pair[1]);
                            }
                        }
                    }
                }
                return _items;
            }
        }

        private void Save()
        {
            List<string> lines = new List<string>();
            // Reads _items directly, so it must only follow an Items access, as every caller does.
            foreach (KeyValuePair<string, string> item in _items)
            {
                // A null value is written as empty and so loads back as an empty string.
                lines.Add(WebUtility.UrlEncode(item.Key) + "=" + WebUtility.UrlEncode(item.Value ?? string.Empty));
            }
            // Creates the WebClientEngine folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(StorageFile));
            File.WriteAllLines(StorageFile, lines.ToArray());
        }
    }
}
