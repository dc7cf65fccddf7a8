using WinNotch.Core.Ipc;

// Toplet Notch CLI: topletnotch <verb> [options]. Verb alert, activity, clear, open.
// Options liegen einzeln in WinNotch.Core.Ipc.IpcProtocol.Parse (testbar).
//
// Exit: 0 zugestellt, 1 nicht gestartet/ nicht erreichbar, 2 Fehler (z. B. unbekannte Option).

internal class Program
{
    static int Main(string[] args)
    {
        // Help prints usage and exits 0 even though nothing is sent.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "hilfe")
        {
            Console.WriteLine(IpcProtocol.Usage);
            return 0;
        }

        var request = IpcProtocol.Parse(args, out var error);
        if (request is null) { Console.Error.WriteLine(error); return 2; }
        // False means the overlay is not running or the write failed; both map to exit code 1.
        if (IpcProtocol.Send(request)) return 0;
        Console.Error.WriteLine("Toplet Notch läuft nicht.");
        return 1;
    }
}
