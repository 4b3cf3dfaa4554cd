/*
 * Builds the window shown before a job. It loads saved tweaks from AGKPal.xml beside the
 * executable, or keeps the defaults when that file is absent. It previews the job's AviSynth
 * script with the regex search and replace patterns applied, and lets the user change the codec
 * state. A one-second timer counts down and closes the window by itself. Any cell edit, the Stop
 * button or a codec button halts the countdown. Only Start writes the grid's patterns and the
 * Tweaks back to the XML file before closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace AGKPal
{
	//
	// Shown before each job.  Counts down and closes by itself so
	// AutoGK's unattended job goes on with the saved tweaks, unless
	// the user stops the countdown to edit them.
	//
	public class CountdownForm : Form
	{
		const int CountdownSeconds = 5;

		private int				_codec;
		private byte[]			_codecData;
		private string			_avs;
		private string			_tweaksFile;
		/// <summary>
		/// Counts down from CountdownSeconds, one per tick: 5, 4, 3, 2, 1, then 0 closes the window
		/// after about five seconds.
		/// </summary>
		private int				_secondsLeft = CountdownSeconds;
		private Timer			_timer = new Timer();
		private DataGridView	_patterns = new DataGridView();
		private TextBox			_preview = new TextBox();
		private Button			_stop;

		/// <summary>
		/// Replaced by the deserialized instance when the file exists, so the form exposes whatever
		/// was loaded and edited.
		/// </summary>
		public Tweaks			Tweaks = new Tweaks();

		public CountdownForm(string vcfFile, string avsFile, int codec, byte[] codecData)
		{
			_codec = codec;
			_codecData = codecData;
			_avs = File.ReadAllText(avsFile);

			// Tweaks are saved beside our executable
			_tweaksFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "AGKPal.xml");
			if (File.Exists(_tweaksFile))
			{
				using (StreamReader sr = new StreamReader(_tweaksFile))
				{
					Tweaks = (Tweaks)new XmlSerializer(typeof(Tweaks)).Deserialize(sr);
				}
			}

			Text = "AGKPal " + Program.Version + " - " + Path.GetFileName(vcfFile);
			Size = new Size(640, 480);

			// AviSynth search -> replace patterns
			_patterns.Dock = DockStyle.Top;
			_patterns.Height = 160;
			_patterns.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			_patterns.Columns.Add("search", "Search (regex)");
			_patterns.Columns.Add("replace", "Replace");
			foreach (AvsPattern pattern in Tweaks.AvsPatterns)
			{
				_patterns.Rows.Add(pattern.Search, pattern.Replace);
			}
			// Beginning to edit any cell halts the countdown, so the window cannot close while the
			// user is typing.
			_patterns.CellBeginEdit += new DataGridViewCellCancelEventHandler(StopCountdown);
			// Each committed value and each deleted row re-renders the preview from the original
			// script.
			_patterns.CellValueChanged += delegate { UpdatePreview(); };
			_patterns.RowsRemoved += delegate { UpdatePreview(); };

			// The .avs as it will be encoded
			_preview.Dock = DockStyle.Fill;
			_preview.Multiline = true;
			_preview.ReadOnly = true;
			_preview.WordWrap = false;
			_preview.ScrollBars = ScrollBars.Both;

			// Filled on Load: binding the grid empties its rows for a moment
			Load += delegate { UpdatePreview(); };

			FlowLayoutPanel buttons = new FlowLayoutPanel();
			buttons.Dock = DockStyle.Bottom;
			buttons.AutoSize = true;
			// The button is created with empty text; ShowSecondsLeft fills it in, which is why
			// _stop must be assigned before the constructor's last line runs.
			_stop = AddButton(buttons, "", new EventHandler(StopCountdown));
			// The codec buttons stay disabled without codec data, since there is no state to edit
			// or reset.
			AddButton(buttons, "Codec settings", new EventHandler(CodecSettingsClick)).Enabled = codecData != null;
			AddButton(buttons, "Reset codec", new EventHandler(ResetCodecClick)).Enabled = codecData != null;
			AddButton(buttons, "Start", new EventHandler(StartClick));

			// The Fill control is added first; docking handles later-added controls first, so the
			// preview takes the space left by the Top grid and the Bottom button panel.
			Controls.Add(_preview);
			Controls.Add(_patterns);
			Controls.Add(buttons);

			_timer.Interval = 1000;
			_timer.Tick += new EventHandler(TimerTick);
			_timer.Start();
			// The first label reads "(5)" before any tick.
			ShowSecondsLeft();
		}

		private static Button AddButton(Control parent, string text, EventHandler click)
		{
			Button button = new Button();
			button.AutoSize = true;
			button.Text = text;
			button.Click += click;
			parent.Controls.Add(button);
			return button;
		}


		//--------------------------------------------------
		// Countdown


		private void ShowSecondsLeft()
		{
			_stop.Text = "Stop countdown (" + _secondsLeft + ")";
		}

		private void TimerTick(object sender, EventArgs e)
		{
			_secondsLeft--;
			ShowSecondsLeft();
			// Equality is enough because a stopped timer ticks no more, and each tick lowers the
			// count by exactly one.
			if (_secondsLeft == 0)
			{
				Close();
			}
		}

		/// <summary>
		/// Shared by the Stop button, cell editing and both codec buttons. The window then stays
		/// open until Start or a manual close.
		/// </summary>
		private void StopCountdown(object sender, EventArgs e)
		{
			_timer.Stop();
			_stop.Enabled = false;
		}


		//--------------------------------------------------
		// Tweaks


		private AvsPattern[] GetPatterns()
		{
			List<AvsPattern> patterns = new List<AvsPattern>();
			// Rows are read in grid order. Convert.ToString turns a null cell into "", so rows
			// with no search text, such as the grid's blank new row, are skipped. A null
			// replacement becomes "".
			foreach (DataGridViewRow row in _patterns.Rows)
			{
				string search = Convert.ToString(row.Cells[0].Value);
				if (search != String.Empty)
				{
					patterns.Add(new AvsPattern(search, Convert.ToString(row.Cells[1].Value)));
				}
			}
			return patterns.ToArray();
		}

		private void UpdatePreview()
		{
			// Patterns are always applied to the unmodified _avs text, so each refresh starts from
			// the file's contents rather than from the previous preview.
			try
			{
				_preview.Text = AvsPattern.Apply(_avs, GetPatterns());
			}
			catch (ArgumentException ex)
			{
				// Invalid regex
				_preview.Text = ex.Message;
			}
		}

		private void CodecSettingsClick(object sender, EventArgs e)
		{
			StopCountdown(sender, e);
			// Editing starts from the stored tweaked state for this codec and original data, or
			// from the original when none is stored (null). The dialog's result is stored against
			// that same original.
			byte[] data = Tweaks.GetCodecData(_codec, _codecData);
			Tweaks.SetCodecData(_codec, _codecData, Vfw.EditCodecData(_codec, data == null ? _codecData : data, this));
		}

		private void ResetCodecClick(object sender, EventArgs e)
		{
			StopCountdown(sender, e);
			// After clearing, GetCodecData returns null for this codec and data.
			Tweaks.ClearCodecData(_codec, _codecData);
		}

		private void StartClick(object sender, EventArgs e)
		{
			// Start is the only path that saves. When the countdown runs out, the window closes
			// without writing the file.
			Tweaks.AvsPatterns = GetPatterns();
			using (StreamWriter sw = new StreamWriter(_tweaksFile))
			{
				new XmlSerializer(typeof(Tweaks)).Serialize(sw, Tweaks);
			}
			Close();
		}
	}
}
