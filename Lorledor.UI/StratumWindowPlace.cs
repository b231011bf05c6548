using System.Globalization;

namespace Lorledor.UI;

/// <summary>A window's place (its normal bounds and whether it was maximised) as text, to keep between runs.</summary>
public static class StratumWindowPlace
{
    /// <summary>"x,y,width,height,state"; the bounds are the normal ones even when the window is maximised.</summary>
    public static string Save(Form form)
    {
        var r = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
        var state = form.WindowState == FormWindowState.Maximized ? "max" : "normal";
        return string.Join(",", r.X, r.Y, r.Width, r.Height, state);
    }

    /// <summary>Puts the form back where <paramref name="saved"/> says, when that is readable and on a screen there is now.</summary>
    public static void Restore(Form form, string? saved)
    {
        var parts = saved?.Split(',') ?? [];
        if (parts.Length != 5) return;
        var n = new int[4];
        for (var i = 0; i < 4; i++)
            if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out n[i])) return;
        var bounds = new Rectangle(n[0], n[1], n[2], n[3]);
        if (bounds.Width < 100 || bounds.Height < 50 || !Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds))) return;
        form.StartPosition = FormStartPosition.Manual;
        form.Bounds = bounds;
        if (parts[4] == "max") form.WindowState = FormWindowState.Maximized;
    }
}
