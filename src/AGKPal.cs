/*
 * Holds the settings that tweak an encode: regex rewrites for AviSynth script text and replacement
 * codec state blobs, serialized together as one XML document under the AGKPal root. Tweaks keys
 * each codec state replacement by codec id plus a hash of the original state, so a stored blob is
 * only offered back when the same starting state is seen again. AvsPattern compiles its search
 * regex lazily and builds each replacement with its own parser, which understands $n groups, $$,
 * backslash escapes and $name(args) calls. A generated resource class lazily builds one shared
 * ResourceManager.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.Globalization;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Security.Cryptography;


using System.Windows.Forms;    // For debugging





namespace AGKPal
{
	[XmlRoot("AGKPal")]
	public class Tweaks
	{
		//
		// List of AviSynth patterns to search & replace
		//
		[XmlArray("AVSPatterns")]
		[XmlArrayItem("pattern", typeof(AvsPattern))]
		public AvsPattern[]		AvsPatterns = new AvsPattern[0];
		
		//
		// Codec state changes (XviD settings, etc)
		//
		[XmlArray("CodecStateDiffs")]
		[XmlArrayItem("state", typeof(CodecStateDiff))]
		public List<CodecStateDiff>	CodecStateDiffs = new List<CodecStateDiff>();

		//
		// Database-ish handling for CodecStateDiffs
		//
		public void SetCodecData(int codec, byte[] initialData, byte[] newData)
		{
			// A null original state stores nothing, because there is no data to hash as a key.
			if (initialData != null)
			{
				string hash = CodecStateDiff.CalculateHash(initialData);
				// At most one earlier entry with the same codec and hash is removed before the new
				// one is appended, so saving again replaces the entry rather than duplicating it,
				// and the newest entry ends up last.
				int index = CodecStateDiffs.FindIndex(
					delegate(CodecStateDiff i) { return i.Codec == codec && i.SHA1 == hash; }
				);
				if (index != -1)
				{
					CodecStateDiffs.RemoveAt(index);
				}
				CodecStateDiffs.Add(new CodecStateDiff(codec, initialData, newData));
			}
		}

		public byte[] GetCodecData(int codec, byte[] initialData)
		{
			if (initialData == null)
			{
				return null;
			}

			// Find scans from the front and returns the first entry whose CanApplyTo accepts this
			// codec and state.
			CodecStateDiff diff = CodecStateDiffs.Find(
				delegate(CodecStateDiff i) { return i.CanApplyTo(codec, initialData); }
			);

			// No matching entry yields null, which the caller treats as nothing to change.
			return diff == null ? null : diff.ApplyTo(initialData);
		}

		public void ClearCodecData(int codec, byte[] initialData)
		{
			string hash = CodecStateDiff.CalculateHash(initialData);
			int index = CodecStateDiffs.FindIndex(
				delegate(CodecStateDiff i) { return i.Codec == codec && i.SHA1 == hash; }
			);
			// When no entry matches this codec and hash, the whole list is emptied; otherwise only
			// the first matching entry is removed.
			if (index == -1)
			{
				CodecStateDiffs.Clear();
			}
			else
			{
				CodecStateDiffs.RemoveAt(index);
			}
		}
	}


	public class AvsPattern
	{
		private string			_search;
		private string			_replace;
		/// <summary>
		/// Cached compiled form of the search text; null means it is rebuilt on the next ApplyTo.
		/// </summary>
		private Regex			_regex;

		public AvsPattern() {}
		public AvsPattern(string srch, string rplc)
		{
			_search = srch;
			_replace = rplc;
		}
		public AvsPattern(AvsPattern other)
		{
			_search = other._search;
			_replace = other._replace;
			// The copy shares the already compiled Regex instead of compiling it again.
			_regex = other._regex;
		}

		[XmlAttribute("from")]
		public string Search
		{
			get { return _search; }
			// Changing the search text drops the cached regex so the new pattern is compiled on
			// next use; Replace needs no reset because the regex does not depend on it.
			set { _search = value; _regex = null; }
		}

		[XmlAttribute("to")]
		public string Replace
		{
			get { return _replace; }
			set { _replace = value; }
		}


		public static string Apply(string text, AvsPattern[] patterns)
		{
			// Apply patterns
			foreach (AvsPattern pattern in patterns)
			{
				// Patterns run in array order, each on the previous output, so a later pattern can
				// match text that an earlier one inserted.
				text = pattern.ApplyTo(text);
			}
			return text;
		}
		
		public string ApplyTo(string text)
		{
			if (_regex == null)
			{
				// Multiline lets ^ and $ match at every line of the script, not just at its start
				// and end.
				_regex = new Regex(_search, RegexOptions.Multiline);
			}
			return _regex.Replace(text, new MatchEvaluator(EvalMatch));
		}
		
		private string EvalMatch(Match m)
		{
			return EvalMatchText(m, _replace);
		}


		//
		// Parse $0, $1, ... tokens and \n, \r, \t escapes in
		// replacement text fed back to regex.  Also supports
		// $func(x,y,z) where func is a special function to
		// do stuff.
		//
		private static string EvalMatchText(Match m, string rplc)
		{
			// The replacement text is consumed from the front: each pass appends output and sets
			// skip to the number of characters it used.
			StringBuilder sb = new StringBuilder(rplc.Length);
			while(rplc != String.Empty)
			{
				int skip = 1;
	
				if (rplc[0] == '$' && rplc.Length > 1)
				{
					skip++;
					if (rplc[1] == '$')
					{
						// $$
						sb.Append('$');
					}
					else if (rplc[1] >= '0' && rplc[1] <= '9')
					{
						// Only one digit is read, so $12 gives group 1 followed by a literal 2.
						sb.Append(m.Groups[rplc[1]-'0']);
					}
					else
					{
						// The parentheses are searched in the whole remaining text, so the name is
						// everything between $ and the first '('; for $f(a,b) the name is f and
						// the args are a and b.
						int pOpen = rplc.IndexOf('(');
						int pClose = rplc.IndexOf(')', pOpen + 1);
						if (pOpen > 0 && pClose > pOpen)
						{
							string func = rplc.Substring(1, pOpen - 1);
							string[] args = rplc.Substring(pOpen + 1, pClose - pOpen - 1).Split(',');
							try
							{
								sb.Append(EvalMatchFunction(m, func, args));
							}
							catch
							{
								// A throwing function becomes a marker in the output instead of
								// aborting the whole replacement.
								sb.Append("***ERROR***");
							}
							skip = pClose + 1;
						}
						else
						{
							sb.Append("***ERROR***");
							// Without a usable pair, at least the $ and the next character are
							// skipped; for $foo both indexes are -1, skip stays 2, and parsing
							// resumes at oo.
							skip = Math.Max(skip, Math.Max(pOpen, pClose) + 1);
						}
					}						
				}
				else if (rplc[0] == '\\' && rplc.Length > 1)
				{
					skip++;
					switch(rplc[1])
					{
					case 'n':
						sb.Append('\n');
						break;
					case 'r':
						sb.Append('\r');
						break;
					case 't':
						sb.Append('\t');
						break;
					default:
						// Any other escaped character is copied literally, so \$ gives $ and \\
						// gives a backslash.
						sb.Append(rplc[1]);
						break;
					}
				}
				else
				{
					// A lone trailing $ or backslash also lands here and is copied as is.
					if (rplc.Length == 1)
					{
						sb.Append(rplc[0]);
					}
					else
					{
						// Copies the literal run up to the next $ or backslash, or all remaining
						// text when there is none; the run is at least one character because
						// rplc[0] is not special here.
						skip = rplc.IndexOfAny(new char[] { '$', '\\' });
						if (skip == -1)
						{
							skip = rplc.Length;
						}
						sb.Append(rplc.Substring(0, skip));
					}
				}
					
				// Emptying the text ends the loop; skip can reach or pass the length after a
				// function call or escape at the very end.
				if (skip >= rplc.Length)
				{
					rplc = string.Empty;
				}
				else
				{
					rplc = rplc.Substring(skip);
				}
			}
			return sb.ToString();
		}
		

		//
		// Named functions, which act as nested replacement operators
		//
		private static string EvalMatchFunction(Match m, string name, string[] args)
		{
			try {
			// Names are compared lowercased; a name without a case returns the ***UNKNOWN***
			// marker and any exception returns ***ERROR***, so a bad call shows up in the script
			// text.
			switch(name.ToLower()) {
			}
			return "***UNKNOWN***";
			} catch {
			return "***ERROR***";
			}
		}
	}

}

namespace AGKPal.Properties {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // This class was auto-generated by the StronglyTypedResourceBuilder
    // class via a tool like ResGen or Visual Studio.
    // To add or remove a member, edit your .ResX file then rerun ResGen
    // with the /str option, or rebuild your VS project.
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Created on first access and reused afterwards, looking up resources named
                // AGKPal.Properties.Resources in this assembly.
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("AGKPal.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                // While this stays null, lookups use the current thread's UI culture.
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
    }
}
