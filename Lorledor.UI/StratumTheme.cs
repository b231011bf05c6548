namespace Lorledor.UI;

/// <summary>
/// A colour palette (Light or Dark). One is current at a time: the static colour properties read it, and
/// <see cref="Apply"/> switches it, re-skins the library's controls in every open form and raises <see cref="Changed"/>.
/// </summary>
public sealed class StratumTheme
{
    readonly Color windowBack, editorBack, groupBack, text, disabledText, accent, positive, border;

    StratumTheme(string name, bool isDark, Color windowBack, Color editorBack, Color groupBack, Color text,
        Color disabledText, Color accent, Color positive, Color border)
    {
        Name = name;
        IsDark = isDark;
        this.windowBack = windowBack;
        this.editorBack = editorBack;
        this.groupBack = groupBack;
        this.text = text;
        this.disabledText = disabledText;
        this.accent = accent;
        this.positive = positive;
        this.border = border;
    }

    public static StratumTheme Light { get; } = new("Light", false, Color.FromArgb(243, 243, 243), Color.White,
        Color.FromArgb(235, 238, 243), Color.FromArgb(32, 32, 32), Color.FromArgb(140, 140, 140),
        Color.FromArgb(0, 103, 192), Color.FromArgb(16, 124, 16), Color.FromArgb(210, 210, 210));

    public static StratumTheme Dark { get; } = new("Dark", true, Color.FromArgb(37, 37, 38), Color.FromArgb(30, 30, 30),
        Color.FromArgb(45, 48, 54), Color.FromArgb(230, 230, 230), Color.FromArgb(128, 128, 128),
        Color.FromArgb(76, 160, 255), Color.FromArgb(108, 203, 95), Color.FromArgb(62, 62, 66));

    /// <summary>The palette the static colours read; Light until a theme is applied.</summary>
    public static StratumTheme Current { get; private set; } = Light;

    /// <summary>Raised after <see cref="Apply"/>; static, so subscribers remove their handler when disposed.</summary>
    public static event EventHandler? Changed;

    /// <summary>"Light" or "Dark".</summary>
    public string Name { get; }

    public bool IsDark { get; }

    public static Color WindowBack => Current.windowBack;
    public static Color EditorBack => Current.editorBack;
    public static Color GroupBack => Current.groupBack;
    public static Color Text => Current.text;
    public static Color DisabledText => Current.disabledText;
    public static Color Accent => Current.accent;
    public static Color Positive => Current.positive;
    public static Color Border => Current.border;

    /// <summary>Makes <paramref name="theme"/> current, re-skins the open forms and tells the subscribers.</summary>
    public static void Apply(StratumTheme theme)
    {
        Current = theme;
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) Skin(form);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    // The library's own controls know their colours; everything else keeps what its owner gave it.
    static void Skin(Control control)
    {
        (control as IStratumSkinned)?.Skin();
        foreach (Control child in control.Controls) Skin(child);
    }

    /// <summary>Linear blend: 0 gives <paramref name="a"/>, 1 gives <paramref name="b"/>.</summary>
    public static Color Mix(Color a, Color b, double amount)
    {
        int Part(int x, int y) => (int)Math.Round(x + (y - x) * Math.Max(0, Math.Min(1, amount)));
        return Color.FromArgb(Part(a.A, b.A), Part(a.R, b.R), Part(a.G, b.G), Part(a.B, b.B));
    }
}

/// <summary>A library control that takes its colours from <see cref="StratumTheme.Current"/>; Apply calls Skin on it.</summary>
internal interface IStratumSkinned
{
    void Skin();
}
