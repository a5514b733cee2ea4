// Stand-in servers for the app's backend (shared/DESIGN.md); filled in by the servers issue.
namespace Backend
{
    public static class Program
    {
        public static int Main(string[] args) => 0;
    }
}
