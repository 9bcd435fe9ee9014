using System;
using System.Collections.Generic;

namespace AX.MC7plus.Assembler.Checks
{
	/// <summary>
	/// Lazily created singleton, without locking.
	/// </summary>
	internal class RuleFactory
	{
		static RuleFactory Instance { get; set; }
		private Dictionary<string, ParameterRule> ParameterRuleCollection { get; }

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
