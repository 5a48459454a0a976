using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Garvetix.Gui
{
	/// <summary>
	/// The box shown when the game stops on an unhandled error. It is a Windows Forms window, not a
	/// game widget, so it shows whatever state the game's own rendering is left in. It gives the
	/// error's message and details (selectable, to copy into a report), the path of the log file
	/// with a button to open its folder, and, when mods were loaded, the note that a mod may be the
	/// cause.
	/// </summary>
	internal static class ErrorBox
	{
		private const int WIDTH = 640;
		private const int HEIGHT = 480;

		/// <summary>
		/// Shows the box and returns once the player closes it.
		/// </summary>
		public static void Show(string message, string details, string? logFilePath, bool hasMods)
		{
			using var form = new Form
			{
				Text = "Garvetix",
				ClientSize = new Size(WIDTH, HEIGHT),
				StartPosition = FormStartPosition.CenterScreen,
				FormBorderStyle = FormBorderStyle.Sizable,
				MinimizeBox = false,
				MaximizeBox = false,
				TopMost = true,
			};

			var layout = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				ColumnCount = 1,
				Padding = new Padding(10),
			};
			form.Controls.Add(layout);

			var messageLbl = new Label
			{
				Text = message,
				AutoSize = true,
				MaximumSize = new Size(WIDTH - 30, 0),
				Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold),
			};
			layout.Controls.Add(messageLbl);

			if (hasMods)
			{
				layout.Controls.Add(new Label
				{
					Text = "Mods were loaded; one of them may have caused this error. Try again with the mods turned off.",
					AutoSize = true,
					MaximumSize = new Size(WIDTH - 30, 0),
				});
			}

			var detailsBox = new TextBox
			{
				Text = details?.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) ?? "",
				Multiline = true,
				ReadOnly = true,
				ScrollBars = ScrollBars.Both,
				WordWrap = false,
				Dock = DockStyle.Fill,
			};
			layout.Controls.Add(detailsBox);
			layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			if (hasMods)
				layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

			var buttons = new FlowLayoutPanel
			{
				Dock = DockStyle.Fill,
				FlowDirection = FlowDirection.RightToLeft,
				AutoSize = true,
			};
			layout.Controls.Add(buttons);
			layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

			var closeBtn = new Button { Text = "Close", DialogResult = DialogResult.OK, AutoSize = true };
			buttons.Controls.Add(closeBtn);
			form.AcceptButton = closeBtn;
			form.CancelButton = closeBtn;

			var copyBtn = new Button { Text = "Copy details", AutoSize = true };
			copyBtn.Click += (_, _) => Clipboard.SetText(message + Environment.NewLine + Environment.NewLine + detailsBox.Text);
			buttons.Controls.Add(copyBtn);

			if (!string.IsNullOrEmpty(logFilePath))
			{
				var openLogBtn = new Button { Text = "Open log folder", AutoSize = true };
				openLogBtn.Click += (_, _) => Process.Start(new ProcessStartInfo
				{
					FileName = Path.GetDirectoryName(logFilePath),
					UseShellExecute = true,
				});
				buttons.Controls.Add(openLogBtn);

				buttons.Controls.Add(new Label
				{
					Text = "Log: " + logFilePath,
					AutoSize = true,
					Padding = new Padding(0, 6, 0, 0),
				});
			}

			form.ShowDialog();
		}
	}
}
