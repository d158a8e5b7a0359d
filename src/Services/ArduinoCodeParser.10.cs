/*
 * Declares syntax-tree records: expression nodes that each pass their source line to Expr, and a
 * statement base spanning start and end lines.
 */
namespace CylaRex.Services;

public static partial class ArduinoCodeParser
{
    sealed partial record StrE;
    sealed record NameE(int Line, string Name) : Expr(Line);
    /// <summary>
    /// Target is nullable, so a call can be stored without a receiver.
    /// </summary>
    sealed record CallE(int Line, string? Target, string Name, List<Expr> Args) : Expr(Line);
    sealed record UnE(int Line, string Op, Expr E) : Expr(Line);
    sealed record BinE(int Line, string Op, Expr L, Expr R) : Expr(Line);
    sealed record AssignE(int Line, string Op, Expr Target, Expr Value) : Expr(Line);
    sealed record OtherE(int Line, string What) : Expr(Line);

    abstract record Stmt(int Line, int EndLine);
}
