namespace NorroNix.Engine.Cos;

/// <summary>
/// One content-stream operator with operands and source span, so rules can
/// copy or drop through span-copy rather than serializing COS values.
/// </summary>
internal sealed record ContentOp(
    string Operator,
    int Start,
    int End,
    IReadOnlyList<ContentLexer.Operand> Operands)
{
    /// <summary>True if this op can open a text object the row pass may cover.</summary>
    public bool MakesTextObject => Operator switch
    {
        "Tj" or "'" => Operands.Count >= 1 && Operands[^1] is
            { Kind: ContentLexer.Kind.String, StringLength: > 0 },
        "\"" => Operands.Count >= 3 && Operands[^1] is
            { Kind: ContentLexer.Kind.String, StringLength: > 0 },
        "TJ" => Operands.Count >= 1 && Operands[^1] is
            { Kind: ContentLexer.Kind.Array, ArrayHasString: true },
        _ => false,
    };

    /// <summary>True for path-painting ops countable for the path exposure gate.</summary>
    public bool IsPathPaint => Operator is
        "f*" or "B*" or "b*" or "B" or "F" or "S" or "b" or "f" or "s";

    /// <summary>Inserted replacement preserving text state or path state.</summary>
    public string Replacement => Operator switch
    {
        "'" => "T*",
        "\"" => Operands[0].Text + " Tw " + Operands[1].Text + " Tc T*",
        _ when IsPathPaint => "n",
        _ => ""
    };
}
