/*
 * Declares two interfaces: one reads and writes whole files as byte arrays with optional
 * cancellation, the other checks file existence and size and ensures directories.
 */
using System.Threading;
using System.Threading.Tasks;

namespace HoopCore;

public interface IHoopFiles
{
    string Origin { get; }
    Task<byte[]> GetFileAsync(string path, CancellationToken cancellation = default);
    Task PutFileAsync(string dir, string name, byte[] data, CancellationToken cancellation = default);
}

public interface IHoopInstallProbe
{
    bool FileExists(string path);
    long FileSize(string path);
    bool EnsureDirectory(string path);
}
