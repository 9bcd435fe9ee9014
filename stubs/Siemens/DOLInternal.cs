// Stands in for the CSI stream and the optimizer factory of the outside MC7plus code generator (namespaces
// Siemens.Simatic.Lang.CodeGenPlus.DOLInternal(.PlusOptimizer) and Siemens.Simatic.Lang.PlusOptimizer.Interop),
// which cannot be had here.

using System.IO;

namespace Siemens.Simatic.Lang.CodeGenPlus.DOLInternal
{
    /// <summary>
    /// Collects the bytes of one protected chunk and writes them to its output when disposed; the
    /// output stays open. The stand-in protects nothing: the chunk is written as it was received.
    /// </summary>
    public class CsiStream : MemoryStream
    {
        private Stream Output { get; set; }

        public CsiStream(Stream output)
        {
            Output = output;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Output != null)
            {
                Output.Write(GetBuffer(), 0, (int)Length);
                Output = null;
            }

            base.Dispose(disposing);
        }
    }
}

namespace Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.PlusOptimizer
{
    /// <summary>Creates the optimizer; the stand-in optimizes nothing.</summary>
    public interface IMC7PlusOptimizerFactory
    {
    }
}

namespace Siemens.Simatic.Lang.PlusOptimizer.Interop
{
    public class MC7PlusOptimizerFactory : Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.PlusOptimizer.IMC7PlusOptimizerFactory
    {
    }
}
