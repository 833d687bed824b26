/*
 * Change monitor with a NetworkChanged event; IsRunning defaults to false.
 */
namespace MultiWan.Core.Abstractions;

public interface INetworkChangeMonitor : IDisposable
{
    event EventHandler NetworkChanged;

    void Start();
    void StopMonitoring();

    bool IsRunning => false;
}
