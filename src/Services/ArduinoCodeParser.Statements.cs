/*
 * Defines the immutable statement records the parser builds, each carrying the first and last
 * source line it spans.
 */
using System.Collections.Generic;

namespace CylaRex.Services
{
    public static partial class ArduinoCodeParser
    {
        private sealed partial record IdxE;

        // ===================== AST =====================

        private abstract record Stmt(int Line, int EndLine);

        private sealed record ExprS(int Line, int EndLine, Expr E) : Stmt(Line, EndLine);

        /// <summary>
        /// Static defaults to false and Dims to null when a declaration omits them.
        /// </summary>
        private sealed record DeclS(int Line, int EndLine,
            string Type, bool Const, string Name, Expr? Init, List<Expr> Ctor, bool Array,
            bool Static = false, List<Expr>? Dims = null) : Stmt(Line, EndLine);

        private sealed record IfS(int Line, int EndLine, Expr Cond, List<Stmt> Then, List<Stmt>? Else, bool ElseWritten) : Stmt(Line, EndLine);
        /// <summary>
        /// Cond is nullable, so a loop node may hold no condition.
        /// </summary>
        private sealed record WhileS(int Line, int EndLine, Expr? Cond, List<Stmt> Body) : Stmt(Line, EndLine);
        private sealed record DoS(int Line, int EndLine) : Stmt(Line, EndLine);
    }
}
