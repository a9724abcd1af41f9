using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Quavilor.SecondScreen.Diagnostics
{
    /// <summary>
    /// Writes one trace line a call, naming the class and method that wrote it.
    /// </summary>
    public static class Log
    {
        public static void Write(string message, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
        {
            Trace.WriteLine($"{Path.GetFileNameWithoutExtension(file)}.{method} {message}");
        }
    }
}
