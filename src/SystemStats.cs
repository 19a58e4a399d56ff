using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EdgeOS.App;

/// <summary>
/// Live machine stats: CPU, RAM and GPU, refreshed on each call to Sample.
/// PDH has no cheap system-wide 3D counter, so GPU load sums every 3D engine
/// across adapters.
/// </summary>
internal sealed class SystemStats
{
    long _pIdle, _pKernel, _pUser;
    PerformanceCounter[]? _gpu;
    DateTime _gpuRefresh;

    public double Cpu { get; private set; }
    public double RamUsedGb { get; private set; }
    public double RamTotalGb { get; private set; }
    public int RamPct { get; private set; }
    public bool GpuAvailable { get; private set; }

    /// <summary>CPU load from the change in system times since the last call,
    /// then memory and GPU.</summary>
    public void Sample()
    {
        try
        {
            // GetSystemTimes reports cumulative times, so load comes from the change between two
            // calls.
            if (Native.GetSystemTimes(out var idle, out var kernel, out var user))
            {
                var di = idle - _pIdle;
                var dk = kernel - _pKernel;
                var du = user - _pUser;
                // Kernel time already contains idle time, so busy = (kernel + user) - idle.
                // Example: idle 60, kernel 80, user 20 gives 100 * (100 - 60) / 100 = 40%.
                var total = dk + du; // kernel includes idle time
                // The first call has no earlier reading, so it only records the baseline and Cpu
                // stays at its last value.
                if (_pIdle != 0 && total > 0)
                    Cpu = Math.Clamp(100.0 * (total - di) / total, 0, 100);
                _pIdle = idle; _pKernel = kernel; _pUser = user;
            }
        }
        catch { }

        try
        {
            var ms = new Native.MEMORYSTATUSEX
                { dwLength = (uint)Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
            if (Native.GlobalMemoryStatusEx(ref ms))
            {
                // 1073741824 is 2^30, so the values are in GiB.
                RamTotalGb = ms.ullTotalPhys / 1073741824.0;
                RamUsedGb = (ms.ullTotalPhys - ms.ullAvailPhys) / 1073741824.0;
                RamPct = (int)ms.dwMemoryLoad;
            }
        }
        catch { }

        SampleGpu();
    }

    /// <summary>Summed utilisation of the 3D engines across every adapter
    /// that has one. The instance list is refreshed every 30 s so a hot-added
    /// adapter is picked up without a restart.</summary>
    void SampleGpu()
    {
        try
        {
            if (_gpu == null || DateTime.UtcNow - _gpuRefresh > TimeSpan.FromSeconds(30))
            {
                // Only instances named with engtype_3D are kept; copy, video and other engines are
                // left out of the sum.
                var instances = new PerformanceCounterCategory("GPU Engine")
                    .GetInstanceNames()
                    .Where(n => n.Contains("engtype_3D"))
                    .ToArray();
                // Counters from the previous list are disposed before the new list replaces them.
                foreach (var p in _gpu ?? Array.Empty<PerformanceCounter>()) p.Dispose();
                _gpu = instances
                    .Select(i => new PerformanceCounter("GPU Engine", "Utilization Percentage", i, true))
                    .ToArray();
                // A rate counter returns 0 on its first read, so every counter is read once here
                // and the result dropped.
                foreach (var c in _gpu) try { c.NextValue(); } catch { } // first call primes it
                _gpuRefresh = DateTime.UtcNow;
                GpuAvailable = _gpu.Length > 0;
                // A refresh pass does not update Gpu, so the value keeps its last reading until
                // the next call.
                return;
            }

            var sum = 0.0;
            // Per-engine values can add to more than 100 across engines and adapters, so the sum
            // is clamped below.
            foreach (var c in _gpu) try { sum += c.NextValue(); } catch { }
            Gpu = Math.Clamp(sum, 0, 100);
        }
        catch
        {
            // When the category can't be read, the empty list and fresh timestamp hold off the
            // next attempt for 30 s.
            GpuAvailable = false;
            _gpu = Array.Empty<PerformanceCounter>();
            _gpuRefresh = DateTime.UtcNow;
        }
    }

    public double Gpu { get; private set; }
}
