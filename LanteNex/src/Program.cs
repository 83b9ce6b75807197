using System;
using System.Linq;
using System.ServiceProcess;

namespace LanteNex
{
    internal static class Program
    {
        /// <summary>Servis olarak çalışır; --console ile Enter'a ya da girişin sonuna kadar konsolda çalışır.</summary>
        private static void Main(string[] args)
        {
            if (args.Contains("--console"))
            {
                var service = new LanteNex();
                service.StartForDebug();
                Console.ReadLine();
                service.StopForDebug();
            }
            else ServiceBase.Run(new LanteNex());
        }
    }
}
