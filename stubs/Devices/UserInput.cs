// Stand-in for the operating system's input-idle time (a device, not rebuilt): the user's last
// input is the last write time of a file, so touching the file is input. Compiled into the
// program, which names the file in a setting.
namespace Devices;

public static class UserInput
{
    /// <summary>
    /// Seconds since the user's last input; 0 without the file.
    /// </summary>
    public static int SecondsIdle(string? path)
    {
        return File.Exists(path) ? (int)(DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalSeconds : 0;
    }
}
