using System;
using System.IO;

namespace AX.Target.MC7plus.IntrinsicsGenerator
{
    /// <summary>
    /// Writes the intrinsic libraries to <c>&lt;folder&gt;/&lt;Name&gt;/_AX.Intrinsic.&lt;Name&gt;.lib</c>; the folder is
    /// the first argument, by default 002's <c>src/Intrinsics</c> seen from the repository root.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine("002_AXTargetMC7plus", "src", "Intrinsics");
            foreach (string name in IntrinsicLibraries.Names)
            {
                string path = Path.Combine(folder, name, $"_AX.Intrinsic.{name}.lib");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, IntrinsicLibraries.Build(name));
                Console.WriteLine(path);
            }
        }
    }
}
