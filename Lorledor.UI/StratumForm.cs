namespace Lorledor.UI;

/// <summary>The library's form: every one gets the program's icon and the theme's window colour.</summary>
public class StratumForm : Form, IStratumSkinned
{
    /// <summary>The icon every StratumForm takes as its Icon; the same instance, so handles compare equal.</summary>
    public static Icon? DefaultIcon { get; set; }

    public StratumForm()
    {
        if (DefaultIcon is not null) Icon = DefaultIcon;
        BackColor = StratumTheme.WindowBack;
    }

    void IStratumSkinned.Skin() => BackColor = StratumTheme.WindowBack;
}

/// <summary>A form with a ribbon across its top.</summary>
public class StratumRibbonForm : StratumForm
{
    public StratumRibbon Ribbon { get; } = new() { Dock = DockStyle.Top };

    public StratumRibbonForm() => Controls.Add(Ribbon);

    /// <summary>Subclasses add their own docked controls after this constructor; WinForms docks the last in the
    /// collection first, so the ribbon is sent to the back each time to keep the whole top strip.</summary>
    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (e.Control != Ribbon) Ribbon.SendToBack();
    }
}
