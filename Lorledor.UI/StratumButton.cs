namespace Lorledor.UI;

/// <summary>
/// A flat themed button that can also act as a toggle: with <see cref="CheckOnClick"/> a click flips
/// <see cref="Checked"/>, which shows as an accent-tinted face. <see cref="ImageName"/> picks its icon from
/// <see cref="StratumImages"/>.
/// </summary>
public class StratumButton : Button, IStratumSkinned
{
    bool isChecked;
    string? imageName;

    public StratumButton()
    {
        FlatStyle = FlatStyle.Flat;
        TextImageRelation = TextImageRelation.ImageBeforeText;
        Skin();
    }

    /// <summary>A click toggles <see cref="Checked"/>.</summary>
    public bool CheckOnClick { get; set; }

    /// <summary>The toggled look; every change raises <see cref="CheckedChanged"/>, set in code or by a click.</summary>
    public bool Checked
    {
        get => isChecked;
        set
        {
            if (isChecked == value) return;
            isChecked = value;
            Skin();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? CheckedChanged;

    /// <summary>The name of the icon in <see cref="StratumImages"/>; null for none.</summary>
    public string? ImageName
    {
        get => imageName;
        set { imageName = value; Image = value == null ? null : StratumImages.Get(value); }
    }

    protected override void OnClick(EventArgs e)
    {
        if (CheckOnClick) Checked = !Checked;
        base.OnClick(e);
    }

    /// <summary>Takes the current theme's colours (and its icon in the theme's text colour).</summary>
    public void Skin()
    {
        BackColor = isChecked ? StratumTheme.Mix(StratumTheme.WindowBack, StratumTheme.Accent, 0.3) : StratumTheme.WindowBack;
        ForeColor = StratumTheme.Text;
        FlatAppearance.BorderColor = isChecked ? StratumTheme.Accent : StratumTheme.Border;
        if (imageName != null) Image = StratumImages.Get(imageName);
    }
}
