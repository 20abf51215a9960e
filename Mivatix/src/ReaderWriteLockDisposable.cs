using System;
using System.Threading;

namespace Mivatix
{
    /// <summary>
    /// Takes a read, write or upgradeable-read lock on a ReaderWriterLockSlim when constructed, and
    /// releases the same kind of lock on Dispose, so a using block holds the lock for exactly its
    /// body.
    /// </summary>
    public sealed class ReaderWriteLockDisposable : IDisposable
    {
        private readonly ReaderWriterLockSlim _rwLock;
        private readonly ReaderWriteLockType _readerWriteLockType;

        /// <summary>
        /// Write is the default mode. A mode outside the three cases enters no lock, and Dispose
        /// then exits none.
        /// </summary>
        public ReaderWriteLockDisposable(ReaderWriterLockSlim rwLock,
            ReaderWriteLockType readerWriteLockType = ReaderWriteLockType.Write)
        {
            _rwLock = rwLock;
            _readerWriteLockType = readerWriteLockType;

            switch (_readerWriteLockType)
            {
                case ReaderWriteLockType.Read:
                    _rwLock.EnterReadLock();
                    break;
                case ReaderWriteLockType.Write:
                    _rwLock.EnterWriteLock();
                    break;
                case ReaderWriteLockType.UpgradeableRead:
                    _rwLock.EnterUpgradeableReadLock();
                    break;
            }
        }

        /// <summary>
        /// This is an explicit implementation, reached through a using statement or an IDisposable
        /// cast. ReaderWriterLockSlim requires the exit on the thread that entered, and a second
        /// Dispose exits a lock no longer held, which throws.
        /// </summary>
        void IDisposable.Dispose()
        {
            switch (_readerWriteLockType)
            {
                case ReaderWriteLockType.Read:
                    _rwLock.ExitReadLock();
                    break;
                case ReaderWriteLockType.Write:
                    _rwLock.ExitWriteLock();
                    break;
                case ReaderWriteLockType.UpgradeableRead:
                    _rwLock.ExitUpgradeableReadLock();
                    break;
            }
        }
    }
}
