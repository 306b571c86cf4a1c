// Plays the PL/SQL host's part: calls one entry point of HttpsRequestWithCertCheck the way the
// Oracle database does, with unmanaged string pointers and an Int32 timeout, and prints the JSON record.
// Usage: dotnet run --project example -- <EntryPoint> <argument>... <timeout ms>
using System;
using System.Linq;
using System.Runtime.InteropServices;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: <EntryPoint> <argument>... <timeout ms>");
    return 2;
}

var entryPoint = typeof(HttpsRequestWithCertCheck.HttpsRequestWithCertCheck).GetMethod(args[0]);
// Every parameter but the Int32 timeout takes one string, so the parameter count must equal args
// minus the entry point name.
if (entryPoint == null || entryPoint.GetParameters().Length != args.Length - 1)
{
    Console.Error.WriteLine("{0} takes: {1}", args[0],
        entryPoint == null ? "no such entry point" : string.Join(" ", entryPoint.GetParameters().Select(p => p.Name)));
    return 2;
}

// Freed in the finally block even when Invoke or parsing the timeout throws.
var pointers = args.Skip(1).SkipLast(1).Select(Marshal.StringToHGlobalAuto).ToArray();
try
{
    var arguments = pointers.Cast<object>().Append(int.Parse(args[^1])).ToArray();
    var record = (IntPtr)entryPoint.Invoke(null, arguments);
    Console.WriteLine(Marshal.PtrToStringUni(record));
    Marshal.FreeHGlobal(record);
}
finally
{
    foreach (var pointer in pointers)
        Marshal.FreeHGlobal(pointer);
}
return 0;
