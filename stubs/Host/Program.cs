// The start: `Host [picture folders [data folder]]`, then one command a line on standard input
// (see README).
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string data = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "custom-paintings-host");
            Console.WriteLine("Config and save in " + data);
            World world = new World(args.Length > 0 ? args[0] : null, data);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                world.Do(line);
            }
        }
    }
}
