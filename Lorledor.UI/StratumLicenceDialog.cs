namespace Lorledor.UI;

/// <summary>
/// The licence window: the product, why a licence is asked for, the state, and a box to activate a key. Keys go to
/// <see cref="StratumLicensing.Start"/>, which refuses every one, and the window says so.
/// </summary>
public class StratumLicenceDialog : StratumForm
{
    readonly string product, edition;
    readonly StratumLabel state = new() { Dock = DockStyle.Top, Height = 24 };
    readonly StratumTextBox key = new() { Dock = DockStyle.Top, PlaceholderText = "Licence key" };
    readonly StratumButton activate = new() { Text = "Activate", Dock = DockStyle.Right, Width = 90 };
    readonly StratumButton close = new() { Text = "Close", Dock = DockStyle.Right, Width = 90 };

    public StratumLicenceDialog(string product, string edition, string? reason)
    {
        this.product = product;
        this.edition = edition;
        StratumInputBox.Frame(this, product + " licence", new Size(460, 190));
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        buttons.Controls.AddRange([activate, close]);
        var heading = new StratumLabel { Dock = DockStyle.Top, Height = 24, Text = $"{product} {edition}", Font = new Font(Font, FontStyle.Bold) };
        var why = new StratumLabel { Dock = DockStyle.Top, Height = reason is null ? 0 : 40, Text = reason ?? "", AutoEllipsis = true };
        // Docked Top controls stack from the last added, so they go in from bottom to top.
        Controls.AddRange([key, state, why, heading, buttons]);
        AcceptButton = activate;
        CancelButton = close;
        activate.Click += (_, _) => TryKey(key.Text.Trim());
        close.Click += (_, _) => Close();
        ShowState(null);
    }

    void TryKey(string given)
    {
        if (given.Length == 0) return;
        StratumLicensing.Start(StratumLicensing.AppId ?? product, given, StratumLicensing.AllowClock);
        ShowState(StratumLicensing.Full ? null : "That key was not accepted.");
    }

    void ShowState(string? refusal) =>
        state.Text = refusal ?? (StratumLicensing.Full ? $"{product} {edition} is licensed." : "Not licensed.");
}
