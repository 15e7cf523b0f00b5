using System;

namespace AlreTra.Desktop
{
    /// <summary>
    /// Starts the app on this desktop, pointed at this machine and on freshly seeded data, then
    /// reads one command a line from standard input.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            DesktopStart.PointAtThisMachine();
            Seed.Run();
            var start = new DesktopStart();
            start.Start();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    start.Execute(line);
                }
                catch (Exception e) when (e is CommandException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine(e.Message);
                }
                catch (Exception e)
                {
                    // An exception from the app's own code is a crash, as on the device.
                    Console.WriteLine("Crash: " + e);
                    ServicesContainer.Instance.Logger.RecordException(e);
                    return 1;
                }
            }
            return 0;
        }
    }
}
