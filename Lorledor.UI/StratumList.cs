namespace Lorledor.UI;

/// <summary>A list box in the theme's editor colours.</summary>
public class StratumList : ListBox, IStratumSkinned
{
    public StratumList()
    {
        BorderStyle = BorderStyle.FixedSingle;
        IntegralHeight = false;
        Skin();
    }

    public void Skin()
    {
        BackColor = StratumTheme.EditorBack;
        ForeColor = StratumTheme.Text;
    }
}
