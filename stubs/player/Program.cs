// Stand-in for the player executable that an update carries: it only records
// that it was started, and where, so that a run can see the update completed.
using System.IO;

internal static class Program
{
    private static void Main()
    {
        File.WriteAllText("started.txt", Directory.GetCurrentDirectory());
    }
}
