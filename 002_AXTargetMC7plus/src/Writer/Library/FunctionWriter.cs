/*
 * Serializes one compiled library function into a JSON file named after the function, its overload
 * number and its block type. Write opens the file and emits name, type, signature, callee list and
 * parameters. It then calls WriteBinary, which runs the function body through BodyWriter once,
 * hashing one output with SHA-256 and keeping an exchange binary in memory, and stores code and
 * optimizer info AES-encrypted together with their init vector. BuilderParams can add a text
 * listing, made by a second BodyWriter pass, and a memory-layout dump. The highest language level
 * the detector saw is returned with the file name.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using AX.MC7plus.BinaryExchange;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using AX.Target.MC7plus.Code.Access;
using AX.Target.MC7plus.Exchange;
using AX.Target.MC7plus.Memory;
using JetBrains.Annotations;
using Siemens.Simatic.Lang.CodeGenPlus.DOLExternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.MC7plus;
using Siemens.Simatic.Lang.CodeGenPlus.DOLInternal.PlusOptimizer;

namespace AX.Target.MC7plus.Writer.Library
{
	internal class FunctionWriter:IFunctionWriter
	{
		[NotNull]
		private IStreamFactory StreamFactory { get; }

		[NotNull]
		private IFactory Mc7PlusFactory { get; }

		[NotNull]
		private IMC7PlusOptimizerFactory OptimizerFactory { get; }

		[NotNull]
		private BuilderParams BuilderParams { get; }

		/// <summary>
		/// Supplies the AES init vector for each WriteBinary call; the vector is stored in the
		/// output as "iv" next to the encrypted fields.
		/// </summary>
		[NotNull]
		private Func<byte[]> GetEncryptionInitVector { get; }

		public FunctionWriter(
			[NotNull] IStreamFactory streamFactory,
			[NotNull] IFactory mc7PlusFactory,
			[NotNull] IMC7PlusOptimizerFactory optimizerFactory,
			[NotNull] BuilderParams builderParams,
			[CanBeNull] Func<byte[]> getEncryptionInitVector = null )
		{
			StreamFactory = streamFactory;
			Mc7PlusFactory = mc7PlusFactory;
			OptimizerFactory = optimizerFactory;
			BuilderParams = builderParams;
			// Without a delegate, MC7plusSymmetricEncryption.GenerateRandomInitVector is called
			// anew for every function written.
			GetEncryptionInitVector = getEncryptionInitVector
				?? MC7plusSymmetricEncryption.GenerateRandomInitVector;
		}

		public (string OutputName, int UsedLanguageLevel) Write(
			IMC7plusFunction function,
			Func<FullyQualifiedName, int> overloadResolver )
		{
			// The resolver is called once per written function, so the caller can count overloads:
			// 0 gives no suffix and 1 gives "@1".
			string overloadText = GetOverload( overloadResolver(
				function.Name ) );

			string outputName =
				$@"{function.Name}{overloadText}.p{function.BlockType.ToString().ToLowerInvariant()}";

			using Stream outStream = StreamFactory.Create( outputName );
			// Declared after the stream, so it is disposed, and its buffered JSON flushed, before
			// the stream is closed.
			using var jsonWriter = new Utf8JsonWriter( outStream );

			jsonWriter.WriteStartObject();
			jsonWriter.WriteString( "name",
				function.Name.ToString() );
			jsonWriter.WriteString( "type",
				function.BlockType.ToString() );
			jsonWriter.WriteBase64String( "signature", function.Signature );

			WriteCalleeList( jsonWriter, function );
			WriteParameters( jsonWriter, function );
			int usedLanguageLevel = WriteBinary( jsonWriter,
				function );

			// The text listing and the dump go to their own streams, so they can be written while
			// this JSON object is still open.
			if ( BuilderParams.OutputFormat.HasFlag( OutputFormat.Text ) )
			{
				WriteText( function,
					outputName );
			}

			if ( BuilderParams.DumpMemoryLayout )
			{
				DumpFunctionWriter.Write(
					StreamFactory,
					function,
					0,
					outputName );
			}

			jsonWriter.WriteEndObject();

			return ( outputName, usedLanguageLevel );

			static string GetOverload( int overload )
			{
				return overload != 0
					? $"@{overload}"
					: string.Empty;
			}
		}

		private static void WriteCalleeList(
			[NotNull] Utf8JsonWriter writer,
			[NotNull] IMC7plusFunction function )
		{
			writer.WriteStartArray( "callee_list" );

			// Each callee becomes one object; "nr" is added only when the callee has an allocated
			// number.
			foreach ( CalleeListEntry calleeListEntry in function.CalleeList )
			{
				WriteCalleeListEntry( writer, in calleeListEntry );
			}

			writer.WriteEndArray();
		}

		private static void WriteCalleeListEntry(
			[NotNull] Utf8JsonWriter writer,
			in CalleeListEntry calleeListEntry )
		{
			writer.WriteStartObject();

			writer.WriteNumber( "idx", calleeListEntry.Index );
			writer.WriteString( "symbol", calleeListEntry.LinkerSymbol.Text );
			writer.WriteString( "type", calleeListEntry.BlockType.ToString() );
			writer.WriteBase64String( "sig", calleeListEntry.Signature );
			writer.WriteBoolean( "extern", calleeListEntry.IsExternMemory );

			if ( calleeListEntry.AllocatedNumber.HasValue )
			{
				writer.WriteNumber( "nr",
					(int)calleeListEntry.AllocatedNumber );
			}

			writer.WriteEndObject();
		}

		private static void WriteParameters(
			[NotNull] Utf8JsonWriter jsonWriter,
			[NotNull] IMC7plusFunction function )
		{
			jsonWriter.WriteStartObject( "params" );

			// Each parameter becomes a nested object keyed by its name, holding type, bit size and
			// one location property.
			foreach ( CallParameter parameter in function
				.GetCallParametersWithReturn() )
			{
				WriteParameter( jsonWriter,
					(parameter.Name, parameter.CallSlot) );
			}

			jsonWriter.WriteEndObject();
		}

		private static void WriteParameter( [NotNull] Utf8JsonWriter jsonWriter,
			(string Name, NativeSlot CallSlot) parameter )
		{
			jsonWriter.WriteStartObject( parameter.Name );

			jsonWriter.WriteString( "type",
				parameter.CallSlot.Type.Name.ToString() );
			jsonWriter.WriteNumber( "size",
				parameter.CallSlot.BitSize );

			NativeSlot callParam = parameter.CallSlot;

			// The property name is the location itself: a parameter in Location.Word at number 4
			// gives "Word": 4. Any other location stops the write with a BuilderException.
			switch ( callParam.Location )
			{
				case Location.Pointer:
					jsonWriter.WriteNumber( nameof(Location.Pointer),
						callParam.Number );

					break;

				case Location.Bit:
					jsonWriter.WriteNumber( nameof(Location.Bit),
						callParam.Number );

					break;

				case Location.Byte:
					jsonWriter.WriteNumber( nameof(Location.Byte),
						callParam.Number );

					break;

				case Location.Word:
					jsonWriter.WriteNumber( nameof(Location.Word),
						callParam.Number );

					break;

				case Location.DWord:
					jsonWriter.WriteNumber( nameof(Location.DWord),
						callParam.Number );

					break;

				case Location.LWord:
					jsonWriter.WriteNumber( nameof(Location.LWord),
						callParam.Number );

					break;

				case Location.Real:
					jsonWriter.WriteNumber( nameof(Location.Real),
						callParam.Number );

					break;

				default:

					throw new BuilderException(
						$"Unknown call param location {callParam.Location}." );
			}

			jsonWriter.WriteEndObject();
		}

		private int WriteBinary( [NotNull] Utf8JsonWriter writer,
			[NotNull] IMC7plusFunction function )
		{
			byte[] signature;
			byte[] optiInfo;
			// Receives the exchange binary that is later encrypted into "code"; it outlives the
			// hashing block below.
			using var mc7Stream = new MemoryStream();

			IImmediateLongTable immediateLongTable =
				Mc7PlusFactory.CreateImmediateLongTable();

			IMC7plusUsedLanguageLevelDetector detector =
				Mc7PlusFactory.CreateMc7PlusUsedLanguageLevelDetector();

			// Bytes from the MC7plus binary writer land here only to be hashed; the buffer content
			// itself is never read.
			using ( var buffer = new MemoryStream() )
			{
				// Writing through the CryptoStream hashes the data as it passes. hasher.Hash is
				// final only after the CryptoStream is disposed, which is why it is read after the
				// inner using block.
				using var hasher = SHA256.Create();

				// ReSharper disable once AccessToDisposedClosure
				using ( var cryptoStream = new CryptoStream( buffer, hasher,
					CryptoStreamMode.Write ) )
				using ( IMC7plusBinaryWriter binaryWriter =
					Mc7PlusFactory.CreateMC7plusBinaryWriter( cryptoStream,
						immediateLongTable ) )
				{
					// Don't do any inline assembler processing for libraries. This means
					// mixing and mc7.p format as well as Immediate16 cannot be checked.
					// It is assumed, that the binary is only used for linking. The
					// linker can do the verifications when using the binary.
					var detectorFilter =
						new Multiplexer(
							new NonCodableFilter( binaryWriter ),
							detector );

					var exchangeWriter = new AxExchangeBinaryWriter( mc7Stream );
					// Body output goes to this multiplexer, which is built over the detector chain
					// and the exchange writer. One bodyWriter pass therefore feeds the hash, the
					// language level detection and the exchange binary.
					var multiplexer = new Multiplexer( detectorFilter, exchangeWriter );

					var bodyWriter = new BodyWriter( Mc7PlusFactory,
						OptimizerFactory,
						BuilderParams, binaryWriter );

					(signature, optiInfo) = bodyWriter.Write( function,
						multiplexer );
				}

				// Turns the SHA-256 hash into signature bytes and hands them to the debug-info
				// builder when the function has one.
				byte[] sigStreamed =
					MC7plusSignature.FromByteArray( hasher.Hash ).SignatureBytes;

				function.CodeBodyDIBuilder?.SetCodeSignature( sigStreamed );
			}

			int usedLanguageLevel = detector.HighestLanguageLevel;

			byte[] initVector = GetEncryptionInitVector();

			writer.WriteStartObject( "binary" );

			writer.WriteBase64String( "sig", signature );

			// Code and optimizer info share one init vector, which is written unencrypted as "iv".
			// Signature, immediate memory and language level stay in plain form.
			writer.WriteBase64String(
				"code", mc7Stream.ToArray()
					.EncryptUsingAES( initVector ) );

			writer.WriteBase64String(
				"opti", optiInfo.EncryptUsingAES( initVector ) );

			writer.WriteBase64String( "immLong",
				function.ImmediateMemory.GetBytes() );

			writer.WriteNumber( "langLevel", usedLanguageLevel );
			writer.WriteBase64String( "iv", initVector );
			writer.WriteEndObject();

			return usedLanguageLevel;
		}

		/// <summary>
		/// Produces a readable listing in "&lt;outputName&gt;.txt", for example "Foo.pfc.txt".
		/// </summary>
		private void WriteText(
			[NotNull] IMC7plusFunction function,
			[NotNull] string outputName )
		{
			using Stream outStream = StreamFactory.Create(
				$"{outputName}.txt" );

			using var streamWriter = new StreamWriter( outStream );
			IMC7plusExchange2 writer = MC7TextWriter.Create( streamWriter );

			// A second body pass with a null binary writer; its return value is discarded and only
			// the text sink receives output.
			var bodyWriter = new BodyWriter( Mc7PlusFactory, OptimizerFactory,
				BuilderParams,
				null );

			bodyWriter.Write( function, writer );
		}
	}
}
