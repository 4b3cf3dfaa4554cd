/*
 * xUnit tests for AGKPal. One test runs the built executable under mono in its own temporary
 * directory, with a shell script as AGKPal.bak.exe. It checks the arguments passed on, the exit
 * code passed back, and the rewritten .avs and .vcf files. Other tests drive CountdownForm
 * directly: pattern preview and saving, the codec dialog and reset, codec state diffs, and
 * replacement-text syntax. xUnit runs the tests of one class one after another, so the window
 * tests do not race on the shared file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace AGKPal.Tests
{
	//
	// One class: the window tests share AGKPal.xml beside AGKPal.exe
	//
	public class AGKPalTests
	{
		/// <summary>
		/// Same value as the codec argument of SetCompression in the job script below.
		/// </summary>
		const int Xvid = 0x64697678;
		static readonly string Bin = Path.GetDirectoryName(typeof(Tweaks).Assembly.Location);

		//
		// Wrapping VirtualDubMod, with the countdown and the apply step, run as AutoGK runs it
		//
		[Fact]
		public void WrapsVirtualDubModWithSavedTweaks()
		{
			// A GUID keeps runs apart, and the space in the name exercises argument quoting.
			string dir = Path.Combine(Path.GetTempPath(), "AGKPal job " + Guid.NewGuid());
			Directory.CreateDirectory(dir);
			// Copying into a fresh directory gives this run its own AGKPal.xml, separate from
			// Bin's.
			foreach (string name in new string[] { "AGKPal.exe", "AGKPal.exe.config", "libkernel32.so", "libwinmm.so" })
			{
				File.Copy(Path.Combine(Bin, name), Path.Combine(dir, name));
			}
			string vdub = Path.Combine(dir, "AGKPal.bak.exe");
			// This script records each argument it receives, one per line, in a file named args
			// beside itself, then exits with 3.
			File.WriteAllText(vdub, "#!/bin/sh\nfor a; do echo \"$a\"; done > \"$(dirname \"$0\")/args\"\nexit 3\n");
			Process.Start("chmod", "+x \"" + vdub + "\"").WaitForExit();

			string avs = Path.Combine(dir, "job.avs");
			string vcf = Path.Combine(dir, "job.vcf");
			File.WriteAllText(avs, "LanczosResize(640,272)\n");
			File.WriteAllText(vcf, "VirtualDub.Open(\"" + avs + "\",0,0);\nVirtualDub.video.SetCompression(0x64697678,0,10000,0);\n"
				+ "VirtualDub.video.SetCompData(4,\"AQIDBA==\");\n");
			Tweaks tweaks = new Tweaks();
			tweaks.AvsPatterns = new AvsPattern[] { new AvsPattern("Lanczos", "Spline36") };
			// Records a change of codec state for Xvid, keyed by the original state.
			tweaks.SetCodecData(Xvid, new byte[] { 1, 2, 3, 4 }, new byte[] { 1, 9, 3, 4 });
			Save(tweaks, Path.Combine(dir, "AGKPal.xml"));

			// The script's exit code 3 must come back through AGKPal.
			Assert.Equal(3, Run(dir, vcf));
			Assert.Equal(new string[] { "/x", "/s" + vcf }, File.ReadAllLines(Path.Combine(dir, "args")));
			// The script gains a marker line and has the saved pattern applied.
			Assert.Equal("# Processed by AGKPal\nSpline36Resize(640,272)\n", File.ReadAllText(avs));
			// The SetCompData line is expected rewritten with the tweaked state, written with a
			// space after the comma.
			Assert.Contains("VirtualDub.video.SetCompData(4, \"AQkDBA==\");", File.ReadAllLines(vcf));

			// A script already starting with the marker is left unchanged, so patterns are never
			// applied twice.
			File.WriteAllText(avs, "# Processed by AGKPal\nLanczosResize(640,272)\n");
			Assert.Equal(3, Run(dir, vcf));
			Assert.Equal("# Processed by AGKPal\nLanczosResize(640,272)\n", File.ReadAllText(avs));
		}

		static int Run(string dir, string vcf)
		{
			Process p = Process.Start("mono", "\"" + Path.Combine(dir, "AGKPal.exe") + "\" /x \"/s" + vcf + "\"");
			// Sixty seconds leaves room for the five-second countdown. On timeout WaitForExit
			// returns false and the test fails.
			Assert.True(p.WaitForExit(60000));
			return p.ExitCode;
		}

		//
		// AviSynth tweaks: the saved pattern is previewed, an edited one is previewed and saved
		//
		[Fact]
		public void PatternEditedInWindowIsPreviewedAndSaved()
		{
			// CountdownForm reads AGKPal.xml beside its own assembly, which these window tests
			// take to be Bin.
			string xml = Path.Combine(Bin, "AGKPal.xml");
			Tweaks saved = new Tweaks();
			saved.AvsPatterns = new AvsPattern[] { new AvsPattern("640", "720") };
			Save(saved, xml);
			string avs = Path.GetTempFileName();
			File.WriteAllText(avs, "LanczosResize(640,272)\n");

			CountdownForm form = new CountdownForm("job.vcf", avs, 0, null);
			// Showing the form raises Load, which fills the preview.
			form.Show();
			DataGridView grid = Find<DataGridView>(form, null);
			TextBox preview = Find<TextBox>(form, null);
			Assert.Equal("LanczosResize(720,272)\n", preview.Text);
			// An unbalanced parenthesis makes an invalid regex, so the preview shows the error
			// message instead of the script.
			grid.Rows[0].Cells[0].Value = "Lanczos(";
			Assert.DoesNotContain("Resize", preview.Text);
			grid.Rows[0].Cells[0].Value = "Lanczos";
			grid.Rows[0].Cells[1].Value = "Spline36";
			Assert.Equal("Spline36Resize(640,272)\n", preview.Text);
			Find<Button>(form, "Start").PerformClick();

			Assert.False(form.Visible);
			// Both the in-memory tweaks and the saved file must hold exactly the edited pattern,
			// without the grid's blank row.
			foreach (Tweaks tweaks in new Tweaks[] { form.Tweaks, Load(xml) })
			{
				Assert.Single(tweaks.AvsPatterns);
				Assert.Equal("Lanczos", tweaks.AvsPatterns[0].Search);
				Assert.Equal("Spline36", tweaks.AvsPatterns[0].Replace);
			}
		}

		//
		// Codec tweaks: the codec's dialog changes the state, Reset removes the change
		//
		[Fact]
		public void CodecSettingsInWindowAreStoredAndReset()
		{
			File.Delete(Path.Combine(Bin, "AGKPal.xml"));
			byte[] state = { 1, 2, 3, 4, 5, 6, 7, 8 };
			string settings = Path.GetTempFileName();
			File.WriteAllText(settings, "ABCDEFGH");
			// The test expects the edited state to equal the bytes of the file named by this
			// variable.
			Environment.SetEnvironmentVariable("VFW_STUB_CONFIGURE", settings);

			CountdownForm form = new CountdownForm("job.vcf", Path.GetTempFileName(), Xvid, state);
			form.Show();
			Find<Button>(form, "Codec settings").PerformClick();
			// Cleared at once so later tests see no such variable.
			Environment.SetEnvironmentVariable("VFW_STUB_CONFIGURE", null);
			byte[] tweaked = form.Tweaks.GetCodecData(Xvid, state);
			Find<Button>(form, "Reset codec").PerformClick();
			form.Close();

			Assert.Equal(File.ReadAllBytes(settings), tweaked);
			Assert.Null(form.Tweaks.GetCodecData(Xvid, state));
		}

		//
		// The codec state rules: long runs survive, a diff fits only its own state
		//
		[Fact]
		public void CodecStateDiffComesBackWholeAndOnlyForItsState()
		{
			// Changes at the start, middle and end leave unchanged runs of 69,999 and 129,998
			// bytes between them.
			byte[] initial = new byte[200000];
			byte[] changed = new byte[200000];
			changed[0] = 1;
			changed[70000] = 2;
			changed[199999] = 3;
			CodecStateDiff diff = new CodecStateDiff(Xvid, initial, changed);

			Assert.Equal(changed, diff.ApplyTo(initial));
			// A diff applied to any state other than the one it was built from throws.
			Assert.Throws<ArgumentException>(delegate { diff.ApplyTo(changed); });
		}

		//
		// Replacement text rules, with search (b) on abc
		//
		[Fact]
		public void ReplacementTextTokensAndEscapes()
		{
			// Each row holds a replacement and the expected result for search (b) on abc. Example:
			// "$0$1$9" gives a + b + b + an empty nonexistent group + c, so "abbc". Backslash
			// escapes give tabs, newlines, carriage returns and a literal $.
			string[,] cases = {
				{ "$0$1$9", "abbc" },
				{ "$$", "a$c" },
				{ "a\\tb", "aa\tbc" },
				{ "[$1]\\n", "a[b]\nc" },
				{ "b\\$1", "ab$1c" },
				{ "$0\\r", "ab\rc" },
				{ "$name(a,b)", "a***UNKNOWN***c" },
			};
			for (int i = 0; i < cases.GetLength(0); i++)
			{
				Assert.Equal(cases[i, 1], Replace(cases[i, 0]));
			}
			// A bare $name, without parentheses, yields error text instead.
			Assert.Contains("***ERROR***", Replace("$name"));
		}

		static string Replace(string replacement)
		{
			return AvsPattern.Apply("abc", new AvsPattern[] { new AvsPattern("(b)", replacement) });
		}

		/// <summary>
		/// Depth-first search for the first control of type T whose Text matches, or whose Text is
		/// anything when text is null. Returns null if nothing matches.
		/// </summary>
		static T Find<T>(Control parent, string text) where T : Control
		{
			foreach (Control c in parent.Controls)
			{
				if (c is T && (text == null || c.Text == text))
				{
					return (T)c;
				}
				T found = Find<T>(c, text);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		static void Save(Tweaks tweaks, string file)
		{
			using (StreamWriter sw = new StreamWriter(file))
			{
				new XmlSerializer(typeof(Tweaks)).Serialize(sw, tweaks);
			}
		}

		static Tweaks Load(string file)
		{
			using (StreamReader sr = new StreamReader(file))
			{
				return (Tweaks)new XmlSerializer(typeof(Tweaks)).Deserialize(sr);
			}
		}
	}
}
