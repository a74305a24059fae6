// Stand-in for the collective (controller and gateways), which lives outside this program.
namespace Collective;

public static class CollectiveProgram
{
    public static int Main(string[] args)
    {
        return 0;
    }
}
