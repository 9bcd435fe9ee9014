/*
 * Creates the MC7plus text writer by reflection from "AX.Dev.MC7plusText.dll" in the application
 * base directory, loaded once by the static constructor. If loading throws, or the type or its
 * TextWriter constructor cannot be found, Create returns NullExchanger.Instance instead.
 */
using System.IO;
using System.Reflection;
using AX.Target.MC7plus.Exchange;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;

namespace AX.Target.MC7plus.Writer
{
  internal class MC7TextWriter
  {
    public static Assembly Mc7PlusTextWriterAssembly { get; }

    public static IMC7plusExchange2 Create(TextWriter streamWriter)
    {
      if (Mc7PlusTextWriterAssembly == null)
      {
        return NullExchanger.Instance;
      }

      var constructorMC7PlusASCIIWriter = Mc7PlusTextWriterAssembly
        .GetType("AX.Dev.MC7plusText.MC7PlusASCIIWriter")
        ?.GetConstructor(new[] { typeof(TextWriter) });
      if (constructorMC7PlusASCIIWriter == null)
      {
        return NullExchanger.Instance;
      }
      // The "as" cast yields null if the created object does not implement IMC7plusExchange2.
      return constructorMC7PlusASCIIWriter.Invoke(new object[] { streamWriter }) as IMC7plusExchange2;
    }

    static MC7TextWriter()
    {
      try
      {
        Mc7PlusTextWriterAssembly = GetAssemblyFromAppDomain();
      }
      catch
      {
        Mc7PlusTextWriterAssembly = null;
      }
    }

    static Assembly GetAssemblyFromAppDomain()
    {
      var path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "AX.Dev.MC7plusText.dll");
      return Assembly.LoadFile(path);
    }
  }
}
