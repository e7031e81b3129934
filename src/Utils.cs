/*
 * String helpers for the command language. They split text on a delimiter, evaluate comparison
 * statements against variables, and resolve "zone.variable[n]" references through the shown zones.
 */
using System.Runtime.Versioning;

namespace Wintermute
{
	[SupportedOSPlatform("windows")]
	internal static class Utils
	{
		/// <summary>
		/// Splits on each delimiter and trims every piece. An empty input yields an empty list, and
		/// a trailing delimiter adds no empty piece. "a  b" split on " " gives "a", "", "b". With
		/// onlyFirst, everything after the first delimiter stays whole.
		/// </summary>
		public static List<string> DivideCommand(string command, string delimit, bool onlyFirst = false)
		{
			List<string> res = new List<string>();
			int d;
			bool split = true; 
			while (command != "")
			{
				d = command.IndexOf(delimit);
				if (d >= 0 && split)
				{
					res.Add(command[..d].Trim());
					command = command[(d + delimit.Length)..];
					if (onlyFirst) split = false;
				}
				else
				{
					res.Add(command.Trim());
					command = "";
				}
			}
			return res;
		}

		/// <summary>
		/// Evaluates one statement. '^' tests whether the value contains the right side, '&lt;'
		/// (checked before '&gt;') and '&gt;' compare as numbers, and otherwise '=' compares
		/// without regard to case. "!^", "^!", "!=" and "=!" negate the result. An unknown
		/// variable, a number that will not parse, or anything other than exactly two parts gives
		/// false, even for a negated form.
		/// </summary>
		public static bool ParseStatement(string s)
		{
			bool not = false;
			List<string> parts;
			if (s.Contains('^'))
			{
				if (s.Contains("!^"))
				{
					parts = DivideCommand(s, "!^", false);
					not = true;
				}
				else if (s.Contains("^!"))
				{
					parts = DivideCommand(s, "^!", false);
					not = true;
				}
				else
				{
					parts = DivideCommand(s, "^", false);
				}
				if (parts.Count != 2) return false;
				return TryParseVariable(parts[0], out Variable? v) && (v.Contains(parts[1].ToLower()) ^ not);
			}
			else if (s.Contains('>') || s.Contains('<'))
			{
				if (s.Contains('<'))
				{
					parts = DivideCommand(s, "<", false);
					not = true;
				}
				else
				{
					parts = DivideCommand(s, ">", false);
				}
				if (parts.Count != 2 || !float.TryParse(parts[1], out float threshold)) return false;
				if (!TryParseVariable(parts[0], out Variable? v) || !float.TryParse(v.Value, out float f)) return false;
				return not ? f < threshold : f > threshold;
			}
			else
			{
				if (s.Contains("!="))
				{
					parts = DivideCommand(s, "!=", false);
					not = true;
				}
				else if (s.Contains("=!"))
				{
					parts = DivideCommand(s, "=!", false);
					not = true;
				}
				else
				{
					parts = DivideCommand(s, "=", false);
				}
				if (parts.Count != 2) return false;
				return TryParseVariable(parts[0], out Variable? v) && ((v.Value.ToLower() == parts[1].ToLower()) ^ not);
			}
		}

        /// <summary>
        /// Resolves "zone" or "zone.variable", either one optionally followed by "[n]". A bare zone
        /// name gives its "status" variable, and names are matched in lower case. "[n]" picks a
        /// logged snapshot counting back from the newest, so "stage.level[1]" returns the second
        /// most recent entry.
        /// </summary>
        public static bool TryParseVariable(string s, out Variable? var)
		{
			List<string> vparts = DivideCommand(s, "[", false);
			List<string> iparts = DivideCommand(vparts[0], ".", false);
			var = null;

			if (Zone.ShowZones.TryGetValue(iparts[0].ToLower(), out Zone? z))
			{
				if (iparts.Count > 1 && z.Variables.TryGetValue(iparts[1].ToLower(), out Variable? v))
				{
					var = v;
				}
				else if (iparts.Count == 1 && z.Variables.TryGetValue("status", out Variable? vs))
				{
					var = vs;
				}
				else return false;

				if (vparts.Count == 1) return true;
				else
				{
					// vparts[1] still ends with ']', which is cut off before the index is parsed.
					if (int.TryParse(vparts[1][..^1], out int i) && i < var.LoggedVariables.Count)
					{
						var = var.LoggedVariables[^(i+1)];//from the index operator documentation: ^1 means one from the end (.length-1) - so we need i + 1
						return true;
					}
					else return false;
				}
			}
			else return false;
		}
	}
}
