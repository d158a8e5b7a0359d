/*
 * Recursive walks report whether the name held in `name` appears anywhere in an expression or
 * statement tree, and two small holders write an integer into a `CodeBlock`.
 */
using System.Linq;
using CylaRex.Engine;
namespace CylaRex.Services
{
public static partial class ArduinoCodeParser
{
enum K{Ident,Num,Float,Str,Punct,Pre,End}
sealed partial class Lowerer{

internal sealed partial class NameUsage{
/// <summary>
/// A null expression or an unhandled kind falls to the discard arm and yields false, so a missing
/// initializer is safe to pass.
/// </summary>
internal bool ExprUsesName(Expr e)=>e switch{NameE n=>n.Name==name,CallE c=>c.Args.Any(ExprUsesName),BinE b=>ExprUsesName(b.L)||ExprUsesName(b.R),UnE u=>ExprUsesName(u.E),AssignE a=>ExprUsesName(a.Target)||ExprUsesName(a.Value),_=>false};
/// <summary>
/// The For arm checks `Init` for null, while a null `Cond` or `Step` needs no check because
/// `ExprUsesName` returns false for null.
/// </summary>
internal bool StmtUsesName(Stmt s)=>s switch{ExprS e=>ExprUsesName(e.E),DeclS d=>ExprUsesName(d.Init),IfS i=>ExprUsesName(i.Cond)||i.Then.Any(StmtUsesName)||(i.Else!=null&&i.Else.Any(StmtUsesName)),WhileS w=>ExprUsesName(w.Cond)||w.Body.Any(StmtUsesName),ForS f=>(f.Init!=null&&StmtUsesName(f.Init))||ExprUsesName(f.Cond)||ExprUsesName(f.Step)||f.Body.Any(StmtUsesName),BlockS b=>b.Body.Any(StmtUsesName),_=>false};
}

internal sealed class DelaySetter{
public CodeBlock Block;
/// <summary>
/// `Block` must be assigned before `Set` is called, or this throws.
/// </summary>
internal void Set(int v){Block.DelayMs=v;}
}

internal sealed class ServoAngleSetter{
public CodeBlock Block;
internal void Set(int v){Block.ServoAngle=v;}
}
}
}
}
