/*
 * Runs a single TelneRio instance under the Windows service control manager.
 */
using System.ServiceProcess;

namespace TelneRio
{
    internal static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new TelneRio());
        }
    }
}
