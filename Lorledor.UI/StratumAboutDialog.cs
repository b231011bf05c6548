using System.Diagnostics;

namespace Lorledor.UI;

/// <summary>The about box: the software and its version, the licence state with a way to the licence window, and where to get help.</summary>
public class StratumAboutDialog : StratumForm
{
    public StratumAboutDialog(string title, string softwareName, string product, Action<Form> showLicence, Image? logo,
        string helpText, string helpAddress)
    {
        StratumInputBox.Frame(this, "About " + title, new Size(420, 230));
        var name = new StratumLabel { Dock = DockStyle.Top, Height = 28, Text = softwareName, Font = new Font(Font.FontFamily, 12f, FontStyle.Bold) };
        var version = new StratumLabel { Dock = DockStyle.Top, Height = 24, Text = StratumVersion.Title(product) };
        var licence = new StratumLabel { Dock = DockStyle.Top, Height = 24, Text = StratumLicensing.Full ? "Licensed" : "Not licensed" };
        var help = new StratumLabel { Dock = DockStyle.Top, Height = 24, Text = helpText };
        var address = new LinkLabel { Dock = DockStyle.Top, Height = 24, Text = helpAddress, LinkColor = StratumTheme.Accent };
        address.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo((helpAddress.Contains("@") ? "mailto:" : "") + helpAddress) { UseShellExecute = true });
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        var ok = new StratumButton { Text = "OK", Dock = DockStyle.Right, Width = 90, DialogResult = DialogResult.OK };
        var licenceButton = new StratumButton { Text = "Licence…", Dock = DockStyle.Left, Width = 90 };
        licenceButton.Click += (_, _) => showLicence(this);
        buttons.Controls.AddRange([ok, licenceButton]);
        var picture = new PictureBox { Dock = DockStyle.Left, Width = logo is null ? 0 : 72, Image = logo, SizeMode = PictureBoxSizeMode.Zoom };
        // Docked Top controls stack from the last added, so they go in from bottom to top.
        Controls.AddRange([address, help, licence, version, name, picture, buttons]);
        AcceptButton = CancelButton = ok;
    }
}
