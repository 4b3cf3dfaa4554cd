using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Globalization;


namespace AGKPal
{
	static class Program
	{
		public const string Version = "0.11";
		/// <summary>
		/// Marks a script already rewritten; PerformTweaks skips scripts that start with it, so
		/// patterns are never applied twice.
		/// </summary>
		public const string AvsHeader = "# Processed by AGKPal\n";

		[DllImport("kernel32.dll")]
		static extern int GetLongPathName(string shortPath, StringBuilder longPath, int longPathBufSize);


		[STAThread]
		static int Main(string[] args)
		{
			Application.EnableVisualStyles();

			// Must have args
			if (args.Length == 0)
			{
				MessageBox.Show("This program must be run from AutoGK.");
				return 1;
			}

			// Get our path
			StringBuilder sb = new StringBuilder(512);
			// Expands a short 8.3 form of the path, so the .bak.exe name below is derived from the
			// full file name.
			GetLongPathName(Application.ExecutablePath, sb, 512);

			// Check for .bak version
			string vdexe = Path.ChangeExtension(sb.ToString(), ".bak.exe");
			// The real VirtualDubMod must sit beside this executable under the same name with
			// .bak.exe, e.g. VirtualDubMod.exe next to VirtualDubMod.bak.exe.
			if (!File.Exists(vdexe))
			{
				MessageBox.Show("Can't find original VirtualDubMod executable!\n" + vdexe);
				return 1;
			}

			// Check for /s parameter
			string batchFilename = null;
			// The path follows "/s" with no space; if there are several, the last one wins.
			foreach (string s in args)
			{
				if (s.StartsWith("/s"))
				{
					batchFilename = s.Substring(2);
				}
			}
			if (batchFilename == null)
			{
				MessageBox.Show("No VirtualDub script specified");
				return 1;
			}

			// Find the script source and VDub codec used
			string avsFile = null;
			int codec = 0;
			byte[] codecData = null;
			using (StreamReader sr = new StreamReader(batchFilename))
			{
				string line;
				// Only the first occurrence of each line counts, and reading stops once all three
				// are found. A codec of 0 means none was seen.
				while((line = sr.ReadLine()) != null)
				{
					if (avsFile == null && line.StartsWith("VirtualDub.Open("))
					{
						// VirtualDub.Open("xxx",...)
						int open = line.IndexOf('\"');
						int close = line.IndexOf('\"', open + 1);
						// The .vcf stores the path as a string literal with doubled backslashes;
						// "C:\\a.avs" becomes C:\a.avs.
						avsFile = line.Substring(open + 1, close - open - 1).Replace("\\\\", "\\");
					}
					else if (codec == 0 && line.StartsWith("VirtualDub.video.SetCompression("))
					{
						// VirtualDub.video.SetCompression(0x00000000, ...
						int open = line.IndexOf("0x");
						int close = line.IndexOf(',', open + 1);
						if (open != -1 && close != -1)
						{
							codec = int.Parse(line.Substring(open + 2, close - open - 2), NumberStyles.HexNumber);
						}
					}
					else if (codecData == null && line.StartsWith("VirtualDub.video.SetCompData("))
					{
						// VirtualDub.video.SetCompData(nnnn, "base64 data")
						int open = line.IndexOf('\"');
						int close = line.IndexOf('\"', open + 1);
						codecData = Convert.FromBase64String(line.Substring(open + 1, close - open - 1));
					}
					if (avsFile != null && codecData != null && codec != 0)
					{
						break;
					}
				}
			}
			if (avsFile == null)
			{
				MessageBox.Show("No AviSynth script specified in .vcf file");
				return 1;
			}

			// Must finish before VirtualDubMod starts so it reads the edited .vcf and .avs.
			PerformTweaks(batchFilename, avsFile, codec, codecData);

			// Run them
			ProcessStartInfo psi = new ProcessStartInfo(vdexe, MakeVdubArgs(args));
			psi.WindowStyle = ProcessWindowStyle.Minimized;
			Process p = Process.Start(psi);
			p.WaitForExit();
			// The child's exit code is passed through to the caller.
			return p.ExitCode;
		}

		private static string MakeVdubArgs(string[] args)
		{
			string[] fixedArgs = new string[args.Length];
			for (int i=0; i<args.Length; i++)
			{
				if (args[i].StartsWith("/s"))
				{
					// The runtime strips quotes when splitting arguments, so paths are re-quoted
					// after the switch: /sC:\My Files\a.vcf becomes /s"C:\My Files\a.vcf".
					fixedArgs[i] = InsertQuotes(args[i], 2);
				}
				else if (args[i].StartsWith("/log"))
				{
					fixedArgs[i] = InsertQuotes(args[i], 4);
				}
				else
				{
					fixedArgs[i] = args[i];
				}
			}
			return string.Join(" ", fixedArgs);
		}

		private static string InsertQuotes(string s, int pos)
		{
			return s.Substring(0, pos) + "\"" + s.Substring(pos) + "\"";
		}

		
		//
		// Runs before the AutoGK transcode starts and
		// after AutoGK has finished writing the AviSynth script.
		//
		// Note: we could always use msvfw32 to query codec configure/about
		// dialogs, but it's much more flexible to use VDub-exposed APIs so
		// for now we only use it when editing the codec data
		//
		private static void PerformTweaks(string vcfFile, string avsFile, int codec, byte[] codecData)
		{
			Tweaks tweaks;

			// Run countdown form
			using (CountdownForm form = new CountdownForm(vcfFile, avsFile, codec, codecData))
			{
				form.ShowDialog();
				tweaks = form.Tweaks;
			}

			// Replace codec data in .vcf file
			byte[] data = tweaks.GetCodecData(codec, codecData);
			if (data != null)
			{
				// Replace codec data in .vcf file
				string[] lines = File.ReadAllLines(vcfFile);
				for (int i=0; i<lines.Length; i++)
				{
					if (lines[i].StartsWith("VirtualDub.video.SetCompData("))
					{
						// The first argument is the byte count of the new data; only the first
						// SetCompData line is replaced.
						lines[i] = string.Format("VirtualDub.video.SetCompData({0}, \"{1}\");", data.Length, Convert.ToBase64String(data));
						break;
					}
				}
				File.WriteAllLines(vcfFile, lines);
			}

			//
			// Modify .avs file and save if modified.
			//
			// WARNING:  This will not handle the case where multiple AutoGK processes are
			// running at the same time and the jobs have the same .avs filename!
			//
			string avs = File.ReadAllText(avsFile);
			if (!avs.StartsWith(AvsHeader))
			{
				File.WriteAllText(avsFile, AvsHeader + AvsPattern.Apply(avs, tweaks.AvsPatterns));
			}
		}
	}
}
