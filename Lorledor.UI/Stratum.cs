namespace Stratum;

/// <summary>Marks a UI string for translation and hands it back; there is no translation table, so it is the text itself.</summary>
public static class Ignore
{
    public static string _(string text) => text;
}

/// <summary>Translated strings; imported beside <see cref="Ignore"/>, so it holds no <c>_</c> of its own.</summary>
public static class Localised
{
}
