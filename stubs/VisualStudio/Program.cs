// Stand-in for Visual Studio: "VisualStudio.exe [x.sln]" starts the package as Visual Studio does and
// prints the SignalR port; then each line typed is a command id of the package's command set to
// click (0x0110; a disabled one is not clicked), a file to open in the editor, or quit.
using System;
using System.Globalization;
using Microsoft.VisualStudio.OLE.Interop;

namespace VisualStudio
{
    static class Program
    {
        static void Main(string[] args)
        {
            var host = Host.Start(args.Length > 0 ? args[0] : null);
            Console.WriteLine($"SignalR port: {host.SignalRPort()}");
            string line;
            while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
            {
                try
                {
                    if (line.StartsWith("0x") && uint.TryParse(line.Substring(2), NumberStyles.HexNumber, null, out uint commandId))
                    {
                        if (host.QueryStatus(commandId).HasFlag(OLECMDF.OLECMDF_ENABLED))
                        {
                            Console.WriteLine($"Command 0x{commandId:x4}: 0x{host.Execute(commandId):x8}");
                        }
                        else
                        {
                            Console.WriteLine($"Command 0x{commandId:x4}: disabled");
                        }
                    }
                    else if (line.Length > 0)
                    {
                        host.OpenDocument(line);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.GetBaseException().Message);
                }
            }
        }
    }
}
