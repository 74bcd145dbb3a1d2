/*
 * A Windows Forms dialog that lays out labelled input rows in a two-column table, with a read-only
 * log box filling the space under them and an Upload button at the bottom. When Upload is clicked,
 * the window's values go to Program.UploadRapport. A callback writes each step that the upload
 * reports into the log box. The button is disabled while that call runs.
 */
using System;
using System.Windows.Forms;

namespace wrsTools
{
	/// <summary>
	/// The setup window that Main opens with no command: it gathers the print server, the
	/// reporting server, the reports folder and the WRS licence file, and uploads the reports
	/// through Program.UploadRapport, showing each step it reports.
	/// </summary>
	public class WrsSetup : Form
	{
		private readonly TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true };
		public readonly TextBox wdServer = new TextBox { Text = "localhost" };
		public readonly TextBox wdPort = new TextBox { Text = Program.DefaultRemotingPort.ToString() };
		public readonly TextBox wdPassword = new TextBox { UseSystemPasswordChar = true };
		public readonly TextBox rsServer = new TextBox { Text = "localhost" };
		public readonly TextBox rsInstance = new TextBox { Text = "SQL2012" };
		public readonly TextBox rsLogin = new TextBox();
		public readonly TextBox rsPassword = new TextBox { UseSystemPasswordChar = true };
		public readonly TextBox reportsPath = new TextBox { Text = @".\reports" };
		public readonly TextBox licensePath = new TextBox();
		/// <summary>
		/// SelectedIndex 1 makes the second entry the default, and Upload passes the selected
		/// entry's full text on.
		/// </summary>
		public readonly ComboBox language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Items = { "FR Francais", "UK English", "US English", "DE Deutsch", "RU Pусский" }, SelectedIndex = 1 };
		public readonly CheckBox forced = new CheckBox { Text = "Overwrite Existing Reports" };
		public readonly Button upload = new Button { Text = "Upload", Dock = DockStyle.Bottom };
		public readonly TextBox steps = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

		public WrsSetup()
		{
			Text = "WRS " + Program.m_version;
			Width = 600;
			Height = 520;
			AddField("Watchdoc server", wdServer);
			AddField("Watchdoc port", wdPort);
			AddField("Root password", wdPassword);
			AddField("Reporting server", rsServer);
			AddField("Reporting instance", rsInstance);
			AddField("Reporting login", rsLogin);
			AddField("Reporting password", rsPassword);
			AddField("Reports folder", reportsPath);
			AddField("WRS licence file", licensePath);
			AddField("Language", language);
			AddField("", forced);
			// Docked controls are laid out from the last one added back to the first. So the table
			// takes the top and the button takes the bottom before the Fill box, which is added
			// first, gets the space left between them.
			Controls.Add(steps);
			Controls.Add(upload);
			Controls.Add(layout);
			upload.Click += (sender, e) => Upload();
		}

		private void AddField(string label, Control field)
		{
			// Fill stretches each field across its cell in the second column.
			field.Dock = DockStyle.Fill;
			// With two columns, each label and its field fill one row; the empty label before the
			// checkbox keeps that pairing.
			layout.Controls.Add(new Label { Text = label, AutoSize = true });
			layout.Controls.Add(field);
		}

		/// <summary>Runs the upload with the window's values; each step goes to the steps box.</summary>
		public void Upload()
		{
			int port;
			// Empty or non-numeric text, such as "80x", falls back to the default remoting port.
			if (!int.TryParse(wdPort.Text, out port)) port = Program.DefaultRemotingPort;
			steps.Clear();
			// The callback's DoEvents lets clicks through during the call, so disabling the button
			// stops a second upload from starting; finally re-enables it even if the upload
			// throws.
			upload.Enabled = false;
			try
			{
				// Error steps get an "ERROR " prefix. DoEvents lets the box repaint while the
				// upload runs on the UI thread.
				Program.UploadRapport(wdServer.Text, wdPassword.Text, port, rsServer.Text, rsInstance.Text, rsLogin.Text, rsPassword.Text, reportsPath.Text, licensePath.Text, true, forced.Checked,
					(message, isError) => { steps.AppendText((isError ? "ERROR " : "") + message + Environment.NewLine); Application.DoEvents(); },
					(string)language.SelectedItem);
			}
			finally { upload.Enabled = true; }
		}
	}
}
