using System;
using System.Collections.Generic;
using AX.MC7plus.Assembler.Checks.Addressing;

namespace AX.MC7plus.Assembler.Checks
{
	/// <summary>
	/// Lazily created singleton, without locking.
	/// </summary>
	internal class RuleFactory
	{
		static RuleFactory Instance { get; set; }
		private Dictionary<string, ParameterRule> ParameterRuleCollection { get; }

		/// <summary>
		/// The named rules of the statement table: "block" is the block operand of CALL, an immediate
		/// (a BLOCK_* immediate asks a BYTE or WORD type operand) or, through ParameterRule's CALL
		/// exception, a DB access or a direct BLOCK native.
		/// </summary>
		private RuleFactory()
		{
			ParameterRuleCollection = new Dictionary<string, ParameterRule>
			{
				{ "block", new ParameterRule(new ImmediateAddressingRule()) },
			};
		}

		public static RuleFactory GetInstance()
		{
			if (Instance == null)
			{
				Instance = new RuleFactory();
			}
			return Instance;
		}

		public static ParameterRule GetRule(string mode)
		{
			// An unknown mode throws instead of returning null, so a misspelled rule name fails at
			// lookup.
			if (!GetInstance().ParameterRuleCollection.TryGetValue(mode, out ParameterRule rule)) { throw new ArgumentException("No generic rule found for parameter: " + mode); }
			return rule;
		}
	}
}
