/*
 * Keeps one process-wide list pairing a positive integer id with a connection string, and one id
 * may hold several connections. Callers add pairs, remove them by id or by connection string, find
 * the id for a connection, or gather every connection for a set of ids. Each access goes through
 * one shared lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.API.Domain.Storage
{
    public class AsteriskConnectionStorage
    {
        /// <summary>
        /// Created once, eagerly; the private constructor stops any other instance.
        /// </summary>
        private static readonly AsteriskConnectionStorage _instance = new AsteriskConnectionStorage();

        private static object _lockObject = new object();

        /// <summary>
        /// Duplicates are kept: adding the same pair twice stores it twice.
        /// </summary>
        private List<KeyValuePair<int, string>> _connections = new List<KeyValuePair<int, string>>();

        private AsteriskConnectionStorage()
        {
        }

        public static AsteriskConnectionStorage Instance
        {
            get { return _instance; }
        }

        public void AddConnection(int id, string connectionId)
        {
            // Invalid input is ignored rather than rejected.
            if (id <= 0 || String.IsNullOrEmpty(connectionId))
            {
                return;
            }

            lock (_lockObject)
            {
                _connections.Add(new KeyValuePair<int, string>(id, connectionId));
            }
        }

        public void RemoveConnection(int id)
        {
            if (id <= 0)
            {
                return;
            }

            lock (_lockObject)
            {
                _connections.RemoveAll(kvp => kvp.Key == id);
            }
        }

        public void RemoveConnection(string connectionId)
        {
            lock (_lockObject)
            {
                _connections.RemoveAll(k => k.Value == connectionId);
            }
        }

        public int GetId(string connectionId)
        {
            if (String.IsNullOrEmpty(connectionId))
            {
                throw new ArgumentNullException();
            }

            lock (_lockObject)
            {
                var pair = _connections.FirstOrDefault(k => k.Value == connectionId);
                // The default pair is (0, null), and AddConnection never stores id 0, so this case
                // means no match and yields 0.
                if (pair.Equals(default(KeyValuePair<int, string>)))
                {
                    return 0;
                }
                return pair.Key;
            }
        }

        internal IList<string> GetConnectionIds(IEnumerable<int> userIds)
        {
            lock (_lockObject)
            {
                // ToList copies the result inside the lock, so callers get a snapshot.
                return _connections
                    .Where(c => userIds.Contains(c.Key))
                    .Select(c => c.Value)
                    .ToList();
            }
        }
    }
}
