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
        }
    }
}
