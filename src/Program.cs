using System;
using ModernAppService.Loopback;

namespace ModernAppService
{
    class Program
    {
        static void Main(string[] args)
        {
            MainService mainService = new MainService();
            mainService.StartService();
            Console.WriteLine(mainService.IsStarted ? "ModernAppService started." : "ModernAppService failed to start.");
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            mainService.StopService();
            // Mono 6.8 at times hangs once Main returns, in its wait for the other threads at shutdown
            // (about one stop in twelve here); Exit ends the process without that wait.
            Environment.Exit(0);
        }
    }
}
