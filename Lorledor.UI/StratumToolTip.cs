namespace Lorledor.UI;

/// <summary>The library's tool tip; the system one, shown quickly and for long enough to read a full sentence.</summary>
public class StratumToolTip : ToolTip
{
    public StratumToolTip()
    {
        InitialDelay = 400;
        AutoPopDelay = 15000;
    }
}
