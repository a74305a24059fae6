using Shared.Debug;

namespace Shared.Client;

public static class Program
{
    public static int Main(string[] args)
    {
        Log.Info("Started.");
        return 0;
    }
}
