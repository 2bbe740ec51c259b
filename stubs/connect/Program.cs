// Stand-in for the product's command-line program dalnebex-Connect.exe, which is not on this
// machine. It answers the service shim's control pipe: one byte 1 when ready, then it waits for
// the byte 0 (or the pipe's end) and exits 0.
using System;
using System.IO.Pipes;

// A service's child gets no console signals; a terminal's Ctrl+C reaches the whole process group,
// so the stand-in leaves that signal to the shim.
Console.CancelKeyPress += (_, e) => e.Cancel = true;
var pipeName = args[Array.IndexOf(args, "--service-pipe") + 1];
using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
pipe.Connect();
Console.WriteLine(string.Join(" ", args));
pipe.WriteByte(1);
pipe.Flush();
while (pipe.ReadByte() is not (0 or -1)) { }
Console.Error.WriteLine("stopping");
return 0;
