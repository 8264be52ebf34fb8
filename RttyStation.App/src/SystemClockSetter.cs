using System.ComponentModel;
using System.Runtime.InteropServices;
using RttyStation.Core.Time;

namespace RttyStation.App;

/// <summary>
/// Sets the Windows clock by an offset through SetSystemTime (kernel32). This needs the
/// system-time privilege (an elevated process); without it Windows refuses and the error is
/// returned, so the time service keeps the offset itself.
/// </summary>
public sealed class SystemClockSetter : ISystemClockSetter
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemTime
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetSystemTime(ref SystemTime time);

    /// <summary>Moves the clock by <paramref name="offsetSeconds"/>; null on success, else the error text.</summary>
    public string? Adjust(double offsetSeconds)
    {
        try
        {
            // Read the clock as late as possible, so little time passes before it is set.
            var t = DateTime.UtcNow.AddSeconds(offsetSeconds);
            var st = new SystemTime
            {
                Year = (ushort)t.Year, Month = (ushort)t.Month, DayOfWeek = (ushort)t.DayOfWeek,
                Day = (ushort)t.Day, Hour = (ushort)t.Hour, Minute = (ushort)t.Minute,
                Second = (ushort)t.Second, Milliseconds = (ushort)t.Millisecond,
            };
            return SetSystemTime(ref st) ? null : new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }
        catch (Exception ex)
        {
            // No kernel32 (not Windows) or another failure of the call itself.
            return ex.Message;
        }
    }
}
