using Xunit;

// The stores share one per-user folder, set through a process-wide variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelbevio.Browser.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME here) at a new empty folder and returns the
/// browser's folder inside it.
/// </summary>
internal static class UserDataFolder
{
    public static string UseNew()
    {
        var root = Directory.CreateTempSubdirectory("pelbevio-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        return Path.Combine(root, "Pelbevio Browser");
    }
}
