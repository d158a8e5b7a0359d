/*
 * Declares the parser's expression-tree nodes as immutable sealed records derived from Expr. Each
 * one passes its source line to the base, adds only positional properties, and compares by value
 * across all fields.
 */
using System.Collections.Generic;

namespace CylaRex.Services;

public static partial class ArduinoCodeParser
{
    sealed record NameE(int Line, string Name) : Expr(Line);
    sealed record CallE(int Line, string Target, string Name, List<Expr> Args) : Expr(Line);
    sealed record UnE(int Line, string Op, Expr E) : Expr(Line);
    sealed record BinE(int Line, string Op, Expr L, Expr R) : Expr(Line);
    sealed record AssignE(int Line, string Op, Expr Target, Expr Value) : Expr(Line);
    sealed record OtherE(int Line, string What) : Expr(Line);
    sealed partial record IdxE(int Line, Expr Arr, Expr Index) : Expr(Line);
}
