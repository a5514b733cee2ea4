// The start (shared/DESIGN.md): filled in by the start issue.
namespace BraroNo.Host
{
    public static class Program
    {
        public static int Main(string[] args) => 0;
    }
}
