// Stand-in for the SiloAgent service, the Windows host that starts SiloAgentLog: it writes the
// registry values the reader reads (AppPath, LogLevel), creates the "SiloAgentLogEvent" that stops
// the reader, sets it when a line or the end of standard input is read, and runs SiloAgentLog.exe
// in its own process, since Mono shares named events only within one process.
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace SiloAgent
{
    static class Program
    {
        const string RegPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\VellaTia\SiloAgent";

        static int Main(string[] args)
        {
            Registry.SetValue(RegPath, "AppPath", args[0]);
            if (args.Length > 1)
            {
                Registry.SetValue(RegPath, "LogLevel", args[1]);
            }

            var stop = new EventWaitHandle(false, EventResetMode.ManualReset, "SiloAgentLogEvent");
            new Thread(() =>
            {
                Console.In.ReadLine();
                stop.Set();
            }) { IsBackground = true }.Start();

            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiloAgentLog.exe"));
            return 0;
        }
    }
}
