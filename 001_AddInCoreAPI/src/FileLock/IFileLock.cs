/*
 * Declares a named lock that callers try to acquire and to release.
 */
namespace FileLock
{
    public interface IFileLock
    {
        string LockName { get; }

        bool TryAcquireLock();

        bool ReleaseLock();
    }
}
