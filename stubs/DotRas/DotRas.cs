/*
 * Stand-in for the DotRas library, which drives Windows RAS (Remote Access Service) and is not
 * served by the package registry. It keeps only the members that BaseVpnService and PptpL2tpService
 * call. Nothing is dialled: phone-book entries are kept in memory per phone-book path, so that
 * Contains, Add and Remove agree across instances; a dial of an entry of that book returns a handle
 * and completes on another thread as Connected unless DialAsyncCancel ends it first; the dialled
 * connection stays active until HangUp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace DotRas
{
    public enum RasPhoneBookType { User, AllUsers }

    public enum RasVpnStrategy { PptpOnly, L2tpOnly, IkeV2Only }

    public enum RasDeviceType { Vpn }

    public enum RasEncryptionType { Require }

    public enum RasPreSharedKey { Client }

    public enum RasConnectionState { OpenPort, Connected }

    public class RasDevice
    {
        /// <summary>
        /// Any name and type give a new device here, while DotRas looks the name up among the RAS
        /// devices installed on the machine.
        /// </summary>
        public static RasDevice GetDeviceByName(string name, RasDeviceType deviceType)
        {
            return new RasDevice();
        }
    }

    public class RasEntryOptions
    {
        public bool PreviewDomain { get; set; }
        public bool ShowDialingProgress { get; set; }
        public bool PromoteAlternates { get; set; }
        public bool DoNotNegotiateMultilink { get; set; }
        public bool UsePreSharedKey { get; set; }
    }

    public class RasEntry
    {
        public string Name { get; private set; }
        public RasEntryOptions Options { get; } = new RasEntryOptions();
        public RasEncryptionType EncryptionType { get; set; }

        /// <summary>
        /// Only the name is kept, while DotRas also stores the server address, the VPN strategy and
        /// the device in the entry.
        /// </summary>
        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
        {
            return new RasEntry { Name = name };
        }

        /// <summary>
        /// Stores nothing and returns true, while DotRas sets the entry's pre-shared key.
        /// </summary>
        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            return true;
        }

        /// <summary>
        /// The phone book holds the entry itself, so its changes are already there.
        /// </summary>
        public bool Update()
        {
            return true;
        }
    }

    public class RasEntryCollection
    {
        private readonly Dictionary<string, RasEntry> _entries = new Dictionary<string, RasEntry>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string name)
        {
            lock (_entries) return name != null && _entries.ContainsKey(name);
        }

        public void Add(RasEntry entry)
        {
            lock (_entries)
            {
                if (_entries.ContainsKey(entry.Name))
                    throw new ArgumentException("An entry named " + entry.Name + " already exists in the phone book.");
                _entries.Add(entry.Name, entry);
            }
        }

        public bool Remove(string name)
        {
            lock (_entries) return _entries.Remove(name);
        }

        internal RasEntry Find(string name)
        {
            lock (_entries) return name != null && _entries.TryGetValue(name, out var entry) ? entry : null;
        }
    }

    public class RasPhoneBook : IDisposable
    {
        private static readonly Dictionary<string, RasEntryCollection> Books = new Dictionary<string, RasEntryCollection>(StringComparer.OrdinalIgnoreCase);

        public RasEntryCollection Entries { get; private set; }

        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            var folder = Environment.GetFolderPath(phoneBookType == RasPhoneBookType.AllUsers
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.ApplicationData);
            return Path.Combine(folder, "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        }

        /// <summary>
        /// No file is read or written, since the path only selects an in-memory book, while DotRas
        /// opens the phone-book file at that path.
        /// </summary>
        public void Open(string phoneBookPath)
        {
            Entries = Book(phoneBookPath);
        }

        internal static RasEntryCollection Book(string phoneBookPath)
        {
            lock (Books)
            {
                if (!Books.TryGetValue(phoneBookPath, out var entries))
                    Books[phoneBookPath] = entries = new RasEntryCollection();
                return entries;
            }
        }

        public void Dispose()
        {
        }
    }

    public class RasHandle
    {
    }

    public class RasConnection
    {
        private static readonly Dictionary<RasHandle, RasConnection> Active = new Dictionary<RasHandle, RasConnection>();

        private RasHandle _handle;

        internal static void Open(RasHandle handle)
        {
            lock (Active) Active[handle] = new RasConnection { _handle = handle };
        }

        public static RasConnection GetActiveConnectionByHandle(RasHandle handle)
        {
            lock (Active) return handle != null && Active.TryGetValue(handle, out var connection) ? connection : null;
        }

        /// <summary>
        /// Only forgets the handle, while DotRas ends the RAS connection.
        /// </summary>
        public void HangUp()
        {
            lock (Active) Active.Remove(_handle);
        }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public RasConnectionState State { get; internal set; }
    }

    public class DialCompletedEventArgs : EventArgs
    {
        public Exception Error { get; internal set; }
        public bool Cancelled { get; internal set; }
        public bool TimedOut { get; internal set; }
        public bool Connected { get; internal set; }
    }

    public class RasDialer : IDisposable
    {
        private readonly ManualResetEventSlim _cancel = new ManualResetEventSlim();
        private volatile bool _busy;

        public bool IsBusy => _busy;
        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }

        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        /// <summary>
        /// The dial takes half a second, so that DialAsyncCancel can still end it.
        /// </summary>
        public RasHandle DialAsync()
        {
            if (_busy)
                throw new InvalidOperationException("A dial is already in progress.");
            // Credentials is never read here, while DotRas passes it to RAS for the dial.
            var handle = new RasHandle();
            var entry = RasPhoneBook.Book(PhoneBookPath ?? RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User)).Find(EntryName);
            _busy = true;
            _cancel.Reset();
            Task.Run(() =>
            {
                var result = new DialCompletedEventArgs();
                StateChanged?.Invoke(this, new StateChangedEventArgs { State = RasConnectionState.OpenPort });
                if (entry == null)
                    result.Error = new InvalidOperationException("The phone book has no entry named " + EntryName + ".");
                else if (_cancel.Wait(500))
                    result.Cancelled = true;
                else
                {
                    RasConnection.Open(handle);
                    StateChanged?.Invoke(this, new StateChangedEventArgs { State = RasConnectionState.Connected });
                    result.Connected = true;
                }
                _busy = false;
                DialCompleted?.Invoke(this, result);
            });
            return handle;
        }

        public void DialAsyncCancel()
        {
            _cancel.Set();
        }

        public void Dispose()
        {
            _cancel.Dispose();
        }
    }
}
