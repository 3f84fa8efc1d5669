/*
 * Entry point: creates the game, runs its loop, then disposes it.
 */
namespace Dronken_Kerstman
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (Game g = new Game())
            {
                g.Run();
            }
        }
    }
}
