namespace PrivoRa.Client;

/// <summary>
/// Reads how many bytes this application domain has allocated so far, for the frame spike log.
/// It uses the runtime's domain monitoring, which is switched on here; a runtime without it (Mono)
/// reports -1, meaning unknown.
/// </summary>
internal sealed class AllocationDiagnostics : IDisposable
{
    private bool _available;

    public AllocationDiagnostics()
    {
        try
        {
            AppDomain.MonitoringIsEnabled = true;
            _available = AppDomain.CurrentDomain.MonitoringTotalAllocatedMemorySize >= 0;
        }
        catch (NotImplementedException) { }
        catch (NotSupportedException) { }
    }

    public long AllocatedBytes => _available ? AppDomain.CurrentDomain.MonitoringTotalAllocatedMemorySize : -1;

    /// <summary>Monitoring cannot be switched off again, so disposing only stops the readings.</summary>
    public void Dispose() => _available = false;
}
