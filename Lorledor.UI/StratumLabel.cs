namespace Lorledor.UI;

/// <summary>A label in the theme's text colour; a colour its owner set stays as it is when the theme changes.</summary>
public class StratumLabel : Label, IStratumSkinned
{
    Color skinned;

    public StratumLabel() => Skin();

    public void Skin()
    {
        if (ForeColor == skinned || skinned.IsEmpty) ForeColor = skinned = StratumTheme.Text;
    }
}
