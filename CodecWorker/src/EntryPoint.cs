/*
 * Runs the codec worker with assemblies resolved from the given folder, reporting startup failure
 * as one JSON line.
 */
using System;
using System.IO;
using System.Runtime.Loader;
using System.Text;

public static class EntryPoint
{
    public static void Main(string[] args)
    {
        // Any other argument shape exits with code 2, writing nothing.
        if (args.Length != 1 || !Path.IsPathFullyQualified(args[0])) Environment.Exit(2);
        string coreDir = args[0];
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            string path = Path.Combine(coreDir, name.Name + ".dll");
            // Returning null lets the load fail.
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        };
        try { Directory.SetCurrentDirectory(coreDir); Run(); }
        catch
        {
            using var stdout = Console.OpenStandardOutput();
            byte[] line = Encoding.UTF8.GetBytes("{\"kind\":\"error\",\"protocol\":1,\"error\":{\"code\":\"E_STARTUP\"}}\n");
            stdout.Write(line); stdout.Flush(); Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// NoInlining delays resolving CodecWorker's assembly until Run is compiled, after the handler
    /// exists and inside the try.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Run() => CodecWorker.Run().GetAwaiter().GetResult();
}
