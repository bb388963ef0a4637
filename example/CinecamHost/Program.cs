using System;

namespace CinecamHost
{
    // Feeds standard input to the host, one command a line, as the player would type them.
    public static class Program
    {
        public static void Main()
        {
            Host host = new Host();
            string line;
            while (!host.Closed && (line = Console.ReadLine()) != null)
                host.Run(line);
            if (!host.Closed)
                host.Run("quit");
        }
    }
}
