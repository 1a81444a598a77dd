// Stand-in for the maker's Platform.Sql.ChangeMonitor library, which cannot be had here: polls
// the monitored queries on SQLite instead of subscribing to server notifications.
using Microsoft.Data.Sqlite;
using System;
using System.Text;
using System.Threading;

namespace Platform.Sql.ChangeMonitor
{
    public interface IQueryChangeMonitor
    {
        string Name { get; set; }

        event EventHandler Changed;

        void Start(string connectionString, string queries);

        void Stop();
    }

    /// <summary>
    /// Runs the batch of queries about once a second and raises Changed when the rows that come
    /// back differ from the last poll.
    /// </summary>
    public class SqliteQueryChangeMonitor : IQueryChangeMonitor
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

        private readonly object _Mutex = new object();
        private Timer _Timer;
        private string _Rows;

        public string Name { get; set; }

        public event EventHandler Changed;

        public void Start(string connectionString, string queries)
        {
            lock (_Mutex)
            {
                // The first poll is taken here, so a change made after Start is never missed.
                _Rows = TryRead(connectionString, queries);
                _Timer = new Timer(_ => Poll(connectionString, queries), null, Interval, Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop()
        {
            lock (_Mutex)
            {
                _Timer?.Dispose();
                _Timer = null;
            }
        }

        private void Poll(string connectionString, string queries)
        {
            string rows = TryRead(connectionString, queries);
            bool changed;
            lock (_Mutex)
            {
                if (_Timer == null) return;
                changed = rows != null && _Rows != null && rows != _Rows;
                _Rows = rows ?? _Rows;
                _Timer.Change(Interval, Timeout.InfiniteTimeSpan);
            }
            if (changed) Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Null when the database cannot be read this time; it is polled again next time.
        /// </summary>
        private static string TryRead(string connectionString, string queries)
        {
            try
            {
                return Read(connectionString, queries);
            }
            catch (SqliteException)
            {
                return null;
            }
        }

        private static string Read(string connectionString, string queries)
        {
            var rows = new StringBuilder();
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = queries;
            using var reader = command.ExecuteReader();
            do
            {
                while (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        rows.Append(reader.GetValue(i)).Append('\u001f');
                    }
                    rows.Append('\u001e');
                }
                rows.Append('\u001d');
            }
            while (reader.NextResult());
            return rows.ToString();
        }
    }
}
