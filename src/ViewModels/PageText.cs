using Dalvidex.Core;

namespace Dalvidex.ViewModels;

/// <summary>Titel und Unterzeile einer Maßnahmen-Seite.</summary>
public static class PageText
{
    public static (string Lead, string Kicker) ForGroup(string group)
        => (Loc.Group(group), Loc.T("page_" + group) is var k && k != "page_" + group ? k : "");
}
