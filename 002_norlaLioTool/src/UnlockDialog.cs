// The check of the support unlock code belongs to the maker's support and is not part of this
// project: this dialog accepts no code. The locked tabs open under a debugger, as the tool does.
namespace norlaLioTool
{
	/// <summary>
	/// Fragt den Freischaltcode des Supports für die gesperrten Reiter ab.
	/// </summary>
	public class UnlockDialog : Form
	{
		private readonly TextBox _textBoxCode = new() { Left = 12, Top = 32, Width = 260, UseSystemPasswordChar = true };

		public UnlockDialog()
		{
			Text = "Freischalten";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			MaximizeBox = false;
			ClientSize = new Size(284, 100);
			var buttonOk = new Button { Text = "OK", Left = 116, Top = 64, Width = 75 };
			var buttonCancel = new Button { Text = "Abbrechen", Left = 197, Top = 64, Width = 75, DialogResult = DialogResult.Cancel };
			buttonOk.Click += buttonOk_Click;
			Controls.Add(new Label { Text = "Freischaltcode des Supports:", Left = 12, Top = 10, AutoSize = true });
			Controls.Add(_textBoxCode);
			Controls.Add(buttonOk);
			Controls.Add(buttonCancel);
			AcceptButton = buttonOk;
			CancelButton = buttonCancel;
		}

		private void buttonOk_Click(object sender, EventArgs e)
		{
			// No code is accepted here; the check belongs to the maker's support.
			MessageBox.Show(this, "Der Freischaltcode ist ungültig.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			_textBoxCode.Clear();
		}
	}
}
