// Stands in for the writer interfaces of the outside MC7plus code generator's types (namespaces
// Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus and ...IndependentFragments), which cannot be had here.

using System;
using System.IO;

namespace Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus
{
    /// <summary>Gives the code address (SAC) of the current instruction.</summary>
    public interface IMC7plusSACProvider
    {
        uint GetCurrentSAC();
    }

    /// <summary>Encodes the instructions it receives into its output stream.</summary>
    public interface IMC7plusBinaryWriter : IMC7plusExchange2, IMC7plusSACProvider, IDisposable
    {
        /// <summary>Ends the current instruction, so that the SAC is the address of the next one.</summary>
        void Flush();
    }

    /// <summary>Finds the highest language level that the instructions it receives need.</summary>
    public interface IMC7plusUsedLanguageLevelDetector : IMC7plusExchange2
    {
        int HighestLanguageLevel { get; }
    }

    /// <summary>Collects the long immediates of a block and writes them as one table.</summary>
    public interface IImmediateLongTable
    {
        void Add(byte[] values, int blockSize);

        void Write(Stream output);
    }

    public interface IFactory
    {
        IMC7plusUsedLanguageLevelDetector CreateMc7PlusUsedLanguageLevelDetector();

        IImmediateLongTable CreateImmediateLongTable();

        IMC7plusBinaryWriter CreateMC7plusBinaryWriter(Stream output, IImmediateLongTable immediateLongTable);
    }
}

namespace Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus.IndependentFragments
{
    /// <summary>Takes hints for the independent fragments of the code.</summary>
    public interface IExchanger
    {
        void TISHint(uint wrteHintType, bool branchTarget, bool branchDest);
    }
}
