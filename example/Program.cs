// The start: does the host compiler's part for the MC7plus target (builds a small program through
// AX.Target.Builder.Itf and lets Mc7PlusBuilder write it into a folder), and assembles a text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.MC7plus;

namespace AX.MC7plus.Example
{
    internal static class Program
    {
        private const string Usage =
            "usage: example OUTDIR [--lib] [--use-lib LIBDIR] [--plc TARGET] [--text] [--sac] [--debug] [--dump]\n" +
            "       example --asm FILE";

        /// <summary>
        /// Exit codes are 2 when no argument is given, 1 on a BuilderException or on a nonzero
        /// result from the assembler, and 0 otherwise. Any other exception, such as an unknown
        /// --plc name rejected by Enum.Parse, is not caught here.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                return args[0] == "--asm" ? Assemble(args[1]) : Compile(args[0], args.Skip(1).ToList());
            }
            catch (BuilderException e)
            {
                // The inner exception's message is appended because the outer message alone may
                // not show the underlying cause.
                Console.Error.WriteLine($"error: {e.Message}{(e.InnerException == null ? "" : " " + e.InnerException.Message)}");
                return 1;
            }
        }

        private static int Compile(string outputFolder, List<string> options)
        {
            // Gives the argument that follows the option, or null when the option is absent. For
            // example, "--use-lib lib" gives "lib".
            string Value(string option) => options.IndexOf(option) is var i && i >= 0 ? options[i + 1] : null;
            var libraryFolder = Value("--use-lib");
            // Binary output is always included. Because --sac is checked first, it wins over
            // --text when both options are given.
            var parameters = new BuilderParams
            {
                CompileToLib = options.Contains("--lib"),
                PlcTarget = Enum.Parse<PlcTarget>(Value("--plc") ?? nameof(PlcTarget.S7_1500_PLC)),
                OutputFormat = options.Contains("--sac") ? OutputFormat.Binary | OutputFormat.TextWithSac
                    : options.Contains("--text") ? OutputFormat.Binary | OutputFormat.Text : OutputFormat.Binary,
                GenerateDebuggableCode = options.Contains("--debug"),
                DumpMemoryLayout = options.Contains("--dump"),
                Libraries = libraryFolder == null ? Enumerable.Empty<ILibrary>() : new[] { new FolderLibrary(libraryFolder) }
            };

            // The folder must exist before FileStreamFactory opens files in it, because
            // FileMode.Create does not create missing directories.
            Directory.CreateDirectory(outputFolder);
            var builder = new Mc7PlusBuilder(new FileStreamFactory(outputFolder), parameters);
            // With a library given, the module is named "App" and only the client part is built.
            // The --debug flag is not passed to that path.
            if (libraryFolder == null)
            {
                DemoProgram.Build(builder.AddModule("Demo"), parameters.GenerateDebuggableCode);
            }
            else
            {
                DemoProgram.BuildClient(builder.AddModule("App"));
            }

            // Ordinal sorting keeps the listing stable from one run to the next. The listing
            // covers every file in the folder, including any left over from earlier runs.
            foreach (var file in Directory.GetFiles(outputFolder).OrderBy(f => f, StringComparer.Ordinal))
            {
                Console.WriteLine($"{new FileInfo(file).Length,8} {Path.GetFileName(file)}");
            }

            return 0;
        }

        private static int Assemble(string file)
        {
            var errors = new StringWriter();
            var printer = new AX.Dev.MC7plusText.MC7PlusASCIIWriter(Console.Out);
            // The printer writes instructions to standard output as the assembler hands them over.
            // Each callee line begins with a line break, so it lands on its own line between
            // instructions. Errors are buffered and written to standard error only after all
            // output.
            int count = AX.MC7plus.Assembler.Assembler.Compile(File.ReadAllText(file), new AX.MC7plus.Assembler.AssemblerOutput
            {
                Exchanger = printer,
                ErrorWriter = errors,
                CalleeListConsumer = (index, symbol, blockType, number, signature) =>
                    Console.Write($"{Environment.NewLine}callee {index}: {symbol} {blockType} {number}")
            });
            // Closes the last line of output, since lines here are begun rather than ended with a
            // line break.
            Console.WriteLine();
            Console.Error.Write(errors);
            return count == 0 ? 0 : 1;
        }
    }

    /// <summary>Puts each stream the builder writes into a file of the output folder.</summary>
    internal sealed class FileStreamFactory : IStreamFactory
    {
        private readonly string folder;

        public FileStreamFactory(string folder) => this.folder = folder;

        /// <summary>
        /// FileMode.Create truncates an existing file of the same name. The returned stream belongs
        /// to the caller, which must dispose of it.
        /// </summary>
        public Stream Create(string name) =>
            new FileStream(Path.Combine(folder, name), FileMode.Create, FileAccess.ReadWrite);
    }

    /// <summary>A library written by an earlier run with --lib, read from its folder.</summary>
    internal sealed class FolderLibrary : ILibrary
    {
        private readonly string folder;

        public FolderLibrary(string folder) => this.folder = folder;

        /// <summary>
        /// Trailing separators are trimmed so that a folder given as "out/lib/" yields "lib" rather
        /// than an empty name.
        /// </summary>
        public string Name => Path.GetFileName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar));

        public Stream OpenResource(string name)
        {
            var path = Path.Combine(folder, name);
            // A missing file yields null instead of throwing, which is how ILibrary signals that
            // no resource of that name exists.
            return File.Exists(path) ? File.OpenRead(path) : null;
        }

        public override string ToString() => Name;
    }
}
