// Stand-in for PmsDbHelper32.exe, the 32-bit helper that opens the billing program's Access
// database through the Access database engine, which these machines lack. It answers the same two
// commands from the file itself: the "database" is a text file of key=value lines written for a try.
using System;
using System.IO;
using System.Linq;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0] == "ping")
        {
            try
            {
                using (File.OpenRead(args[1]))
                {
                }

                Console.WriteLine("Database opened: " + Path.GetFileName(args[1]));
            }
            catch (Exception exception)
            {
                Console.WriteLine("Database failed: " + exception.Message);
            }

            return 0;
        }

        // sale-info <database> <party id> <product id> <invoice no> <metric keys>
        if (args.Length >= 6 && args[0] == "sale-info")
        {
            var requested = args[5].Split(',');
            foreach (var line in File.ReadAllLines(args[1]))
            {
                var separator = line.IndexOf('=');
                if (separator > 0 && requested.Contains(line.Substring(0, separator).Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    Console.WriteLine(line.Trim());
                }
            }

            return 0;
        }

        Console.WriteLine("Usage: PmsDbHelper32 ping <database> | sale-info <database> <party id> <product id> <invoice no> <metric keys>");
        return 2;
    }
}
