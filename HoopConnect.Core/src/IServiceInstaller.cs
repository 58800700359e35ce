/*
 * Abstracts installing a service; Install reports success as a bool.
 */
namespace HoopConnect.Core;

public interface IServiceInstaller
{
    bool Install();
}
