using System;
using System.Collections.Generic;

namespace CommandLine
{
	/// <summary>
	/// The command line's arguments by name, whatever its case: /Name:value, -Name:value or /Name=value.
	/// </summary>
	public class Arguments : Dictionary<string, string>
	{
		/// <summary>
		/// Reads each argument; the value is all after the first ':' or '=', "" where there is none.
		/// </summary>
		public Arguments(string[] args) : base(StringComparer.OrdinalIgnoreCase)
		{
			foreach (string sArg in args)
			{
				if (sArg.Length > 1 && (sArg[0] == '/' || sArg[0] == '-'))
				{
					int iSplit = sArg.IndexOfAny(new char[] {':', '='});
					if (iSplit == -1)
					{
						this[sArg.Substring(1)] = "";
					}
					else
					{
						this[sArg.Substring(1, iSplit - 1)] = sArg.Substring(iSplit + 1);
					}
				}
			}
		}
	}
}
