namespace Mivatix
{
    /// <summary>
    /// The kind of lock a <see cref="ReaderWriteLockDisposable"/> takes.
    /// </summary>
    public enum ReaderWriteLockType
    {
        Read,
        Write,
        UpgradeableRead
    }
}
