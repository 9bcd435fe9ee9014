using System.Linq;
using AX.Simatic.Loadable.Format;
using AX.Simatic.Loadable.Format.EventTypes;
using AX.Target.Builder.Itf;
using AX.Target.MC7plus.Builder;
using JetBrains.Annotations;

namespace AX.Target.MC7plus.Writer.Loadable
{
	internal class OrganizationBlockWriter:ICodeBlockWriter
	{
		[NotNull]
		private ICodeBlockWriter Impl { get; }

		/// <summary>
		/// Set only by the scheduling constructor; its presence selects the event branch in Write.
		/// </summary>
		private Scheduling? Scheduling { get; }

		private TaskConfiguration TaskConfiguration { get; }

		public OrganizationBlockWriter(
			[NotNull] ICodeBlockWriter codeBlockWriter,
			in Scheduling scheduling )
		{
			Impl = codeBlockWriter;
			Scheduling = scheduling;
		}

		public OrganizationBlockWriter(
			[NotNull] ICodeBlockWriter codeBlockWriter,
			TaskConfiguration taskConfiguration )
		{
			Impl = codeBlockWriter;
			TaskConfiguration = taskConfiguration;
		}

		public ( CodeBlock CodeBlock, int UsedLanguageLevel ) Write(
			IMC7plusFunction function, uint number,
			string outputName )
		{
			var cb = Impl.Write( function, number, outputName );
			CodeBlock codeBlock = cb.CodeBlock;
			int usedLanguageLevel = cb.UsedLanguageLevel;

			if ( Scheduling != null )
			{
				Scheduling schedulingInfo = Scheduling.Value;
				EventBase eventBase = CreateSchedulingEvent( in schedulingInfo );

				// A scheduling that is neither cyclic nor interval has no event, and the entry
				// function is rejected.
				if ( eventBase == null )
				{
					throw new BuilderException(
						$"Unsupported scheduling for entry function {codeBlock.BlockName}." );
				}

				OrganizationBlock
					organizationBlock = new OrganizationBlock( codeBlock.BlockName,
						codeBlock.BlockNumber,
						codeBlock.BinaryLocation,
						codeBlock.BinaryLength, codeBlock.Timestamp,
						codeBlock.CalleeList, codeBlock.Mac,
						codeBlock.AdditionalMac, codeBlock.Signature,
						eventBase, codeBlock.OptiInfo,
						codeBlock.LongConstants );

				return ( organizationBlock, usedLanguageLevel );
			}

			// Reached only when the writer was built with a task configuration.
			OrganizationBlockConfiguration orgBlockConfig =
				CreateOrganizationBlockConfiguration( TaskConfiguration );

			OrganizationBlock organizationBlockConfig = new OrganizationBlock(
				codeBlock.BlockName, codeBlock.BlockNumber,
				codeBlock.BinaryLocation, codeBlock.BinaryLength,
				codeBlock.Timestamp, codeBlock.CalleeList,
				codeBlock.Mac, codeBlock.AdditionalMac, codeBlock.Signature,
				orgBlockConfig, codeBlock.OptiInfo,
				codeBlock.LongConstants );

			return ( organizationBlockConfig, usedLanguageLevel );
		}

		private static OrganizationBlockConfiguration CreateOrganizationBlockConfiguration(
			TaskConfiguration taskConfiguration )
		{
			return new OrganizationBlockConfiguration( taskConfiguration.TypeName,
				taskConfiguration.Pragmas.ToArray(),
				taskConfiguration.Parameters.Select( p =>
					new ConfigurationParameter( p.Name, p.Value,
						p.Pragmas.ToArray() ) ).ToArray() );
		}

		[CanBeNull]
		private static EventBase CreateSchedulingEvent( in Scheduling scheduling )
		{
			// Cyclic is checked first, so a scheduling marked both cyclic and interval gets a
			// ProgramCycleEvent.
			if ( scheduling.IsCyclic )
			{
				return new ProgramCycleEvent();
			}

			if ( scheduling.IsInterval )
			{
				// Priority defaults to 1 and is stored one higher: an unset priority gives 2, and
				// priority 5 gives 6.
				uint priority =
					scheduling.Priority.GetValueOrDefault( 1 );

				return new CyclicInterruptEvent( scheduling.Interval.Value,
					(byte)(priority + 1) );
			}

			return null;
		}
	}
}
