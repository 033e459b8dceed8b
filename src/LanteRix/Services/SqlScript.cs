using System.Text.RegularExpressions;

namespace LanteRix.Services;

/// <summary>
/// Rozdeľovanie SQL skriptu na jednotlivé príkazy.
/// <para>
/// Ako rozdeľovač nestačí "<c>;</c> na konci" ani "riadok s <c>/</c>":
/// bodkočiarky sú <i>vo vnútri</i> tela procedúr a v reťazcoch.
/// </para>
/// <list type="bullet">
/// <item>každý samostatný príkaz ide osobitne,</item>
/// <item>PL/SQL príkaz končí riadkom s <c>/</c>, obyčajné SQL aj
/// bodkočiarkou na konci riadka (mimo reťazcov a komentárov),</item>
/// <item>prázdne riadky a príkazy SQL*Plus pred príkazom sa preskakujú.</item>
/// </list>
/// </summary>
public static class SqlScript
{
    /// <summary>
    /// Line is the 1-based script line where the statement's first kept line starts, and that line
    /// may be a comment.
    /// </summary>
    public sealed record Statement(string Text, bool IsPlSql, string? PackageName, int Line);

    /// <summary>
    /// Začiatok PL/SQL príkazu: <c>declare</c> alebo <c>begin</c>, prípadne
    /// <c>create [or replace] [no]force [non]editionable
    /// {package|procedure|function|trigger|type}</c>.
    /// </summary>
    private static readonly Regex PlSqlStart = new(
        @"^((declare|begin)\b|" +
        @"create\s+(or\s+replace\s+)?((no)?force\s+)?((non)?editionable\s+)?" +
        @"(package|procedure|function|trigger|type)\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Názov balíka (alebo tela balíka), ktorý príkaz vytvára.</summary>
    private static readonly Regex PackageStart = new(
        @"^create\s+(or\s+replace\s+)?((no)?force\s+)?((non)?editionable\s+)?package\s+(body\s+)?([A-Za-z][A-Za-z0-9_$#]*)\s",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly string[] SqlPlusCommands =
        { "show", "set", "prompt", "spool", "whenever", "define", "undefine",
          "column", "clear", "pause", "exit", "quit", "rem", "remark" };

    /// <summary>
    /// Rozdelí skript na príkazy tak, aby bodkočiarky v reťazcoch a komentároch
    /// neukončili príkaz tam, kde nemajú. Zachováva poradie. Prázdne príkazy sa
    /// vynechávajú.
    /// </summary>
    public static IReadOnlyList<Statement> Split(string script)
    {
        var statements = new List<Statement>();
        var buffer = new List<string>();

        // Druh príkazu (PL/SQL alebo obyčajné SQL) je známy až po prvom
        // riadku, ktorý nie je iba komentárom.
        bool? isPlSql = null;
        var startLine = 0;

        void Flush()
        {
            var text = string.Join(Environment.NewLine, buffer).Trim();
            // A null kind means the buffer never held anything but comments; it is treated as
            // plain SQL.
            var plSql = isPlSql ?? false;
            buffer.Clear();
            // The kind is reset before the early returns, so the next statement is classified from
            // its own first line.
            isPlSql = null;

            var scanned = Scan(text);

            // Príkaz zložený iba z komentárov sa neposiela.
            if (scanned.WithoutComments.Trim().Length == 0)
            {
                return;
            }

            // Pri obyčajnom SQL sa koncová bodkočiarka odstráni, ak za ňou
            // nenasleduje nič okrem komentárov; PL/SQL si ju ponecháva.
            if (!plSql && scanned.LastTerminator >= 0 && NothingFollows(text, scanned.LastTerminator))
            {
                // LastTerminator is an index into text, not into the stripped copy, so slicing
                // here cuts the original text at that semicolon.
                text = text[..scanned.LastTerminator].TrimEnd();
            }

            if (text.Length == 0)
            {
                return;
            }

            statements.Add(new Statement(text, plSql, PackageName(text), startLine));
        }

        var lineNumber = 0;
        foreach (var line in script.Split('\n'))
        {
            lineNumber++;
            var original = line.TrimEnd('\r');
            var trimmed = original.Trim();

            // Samostatný "/" ukončí doterajší príkaz.
            if (trimmed == "/")
            {
                Flush();
                continue;
            }

            // Prázdne riadky a príkazy SQL*Plus pred začiatkom príkazu
            // preskočíme.
            if (buffer.Count == 0)
            {
                // The SQL*Plus check runs only before a statement starts, so a line beginning with
                // "set" inside an UPDATE is kept.
                if (trimmed.Length == 0 || IsSqlPlusCommand(trimmed))
                {
                    continue;
                }

                startLine = lineNumber;
            }

            buffer.Add(original);

            // Druh príkazu sa určí podľa prvého riadku, ktorý nie je komentárom.
            isPlSql ??= Classify(StripComments(string.Join("\n", buffer)));

            // Obyčajné SQL ukončí bodkočiarka na konci riadka (mimo reťazcov
            // a komentárov).
            if (isPlSql is false && StripComments(string.Join("\n", buffer)).TrimEnd().EndsWith(';'))
            {
                Flush();
            }
        }

        // This handles a last statement with no ';' or '/' after it.
        Flush();
        return statements;
    }

    /// <summary>
    /// Určí druh príkazu podľa jeho začiatku; <c>null</c>, kým text
    /// neobsahuje nič okrem komentárov.
    /// </summary>
    private static bool? Classify(string stripped)
    {
        var trimmed = stripped.TrimStart();
        if (trimmed.Length == 0)
        {
            return null;
        }

        return PlSqlStart.IsMatch(trimmed);
    }

    private static string? PackageName(string statement)
    {
        var match = PackageStart.Match(StripComments(statement).TrimStart());
        // Group 7 is the identifier. It must be followed by whitespace, so "create package p(" or
        // a quoted name gives null.
        return match.Success ? match.Groups[7].Value.ToUpperInvariant() : null;
    }

    private static bool IsSqlPlusCommand(string trimmed)
        => SqlPlusCommands.Any(c => trimmed.StartsWith(c, StringComparison.OrdinalIgnoreCase) &&
                                    (trimmed.Length == c.Length ||
                                     !char.IsLetterOrDigit(trimmed[c.Length])));

    /// <summary>
    /// Odstráni komentáre (riadkové i blokové). Jednoduché reťazce
    /// ('text') ponecháva v celku a <c>;</c> v nich sa nepočíta.
    /// </summary>
    private static string StripComments(string text) => Scan(text).WithoutComments;

    /// <summary>Je medzi touto bodkočiarkou a koncom textu iba komentár?</summary>
    private static bool NothingFollows(string text, int terminator)
        => Scan(text[(terminator + 1)..]).WithoutComments.Trim().Length == 0;

    private static Scanned Scan(string text)
    {
        var last = -1;
        var result = new System.Text.StringBuilder(text.Length);

        var inLine = false;
        var inBlock = false;
        var inString = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // '\0' stands for the end of text, so a trailing '-' or '/' never starts a comment.
            var next = i + 1 < text.Length ? text[i + 1] : '\0';

            if (inLine)
            {
                if (c == '\n')
                {
                    inLine = false;
                    // The newline that ends a line comment is kept, so later text stays on its own
                    // line.
                    result.Append(c);
                }

                continue;
            }

            if (inBlock)
            {
                if (c == '*' && next == '/')
                {
                    inBlock = false;
                    i++;
                }
                else if (c == '\n')
                {
                    // Zachováva čísla riadkov.
                    result.Append(c);
                }

                continue;
            }

            if (inString)
            {
                result.Append(c);
                // A doubled quote closes the string and reopens it at once: in 'it''s' the inner
                // ';' stays unseen. An unclosed quote hides every later ';'.
                if (c == '\'')
                {
                    inString = false;
                }

                continue;
            }

            if (c == '\'')
            {
                inString = true;
                result.Append(c);
            }
            else if (c == '-' && next == '-')
            {
                inLine = true;
            }
            else if (c == '/' && next == '*')
            {
                inBlock = true;
                i++;
            }
            else
            {
                if (c == ';')
                {
                    last = i;
                }

                result.Append(c);
            }
        }

        return new Scanned(result.ToString(), last);
    }

    private readonly record struct Scanned(string WithoutComments, int LastTerminator);
}
