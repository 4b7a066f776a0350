using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Boogie;
using Xunit;

// Tests that read the console must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds nodes as a caller does, and reads what they print.
/// </summary>
static class Sample
{
  public static readonly IToken Tok = Token.NoToken;

  public static IdentifierExpr Id(string name)
  {
    return new IdentifierExpr(Tok, name);
  }

  public static StmtList Body(string label, params Cmd[] cmds)
  {
    CmdSeq seq = new CmdSeq();
    seq.AddRange(cmds);
    return new StmtList(new List<BigBlock> { new BigBlock(label, seq) });
  }

  public static string Print(Action<TokenTextWriter> emit)
  {
    StringWriter text = new StringWriter();
    emit(new TokenTextWriter(text));
    return text.ToString().Replace("\r\n", "\n");
  }
}
