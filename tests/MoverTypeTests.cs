/*
 * Tests the mover-kind algebra: parsing back from text, sequential, choice, parallel and loop
 * composition, the flag setters and fixed flags, and the null results for operand pairs the
 * algebra leaves undefined.
 */
using Microsoft.Boogie;
using Xunit;

public class MoverTypeTests
{
  [Fact]
  public void ComposesKindsAsTheAlgebraSays()
  {
    foreach (MoverType m in new[] { MoverType.RightMover, MoverType.LeftMover, MoverType.BothMover, MoverType.NonMover })
    {
      // Parse inverts ToString for each of the four kinds.
      Assert.Equal(m, MoverType.Parse(m.ToString()));
    }
    Assert.Equal("Right-mover", MoverType.RightMover.ToString());
    Assert.NotEqual(MoverType.RightMover, MoverType.LeftMover);
    // Comparing with null gives false.
    Assert.False(MoverType.RightMover.Equals(null));

    // Right then Left gives NonMover. Repeating a kind keeps it, Left then Both stays Left, and
    // NonMover first stays NonMover.
    Assert.Equal(MoverType.NonMover, MoverType.ComposeSeq(MoverType.RightMover, MoverType.LeftMover));
    Assert.Equal(MoverType.RightMover, MoverType.ComposeSeq(MoverType.RightMover, MoverType.RightMover));
    Assert.Equal(MoverType.BothMover, MoverType.ComposeSeq(MoverType.BothMover, MoverType.BothMover));
    Assert.Equal(MoverType.LeftMover, MoverType.ComposeSeq(MoverType.LeftMover, MoverType.BothMover));
    Assert.Equal(MoverType.NonMover, MoverType.ComposeSeq(MoverType.NonMover, MoverType.LeftMover));

    MoverType left = MoverType.LeftMover;
    // When both operands have the same kind, choice and parallel return the first operand instance
    // itself.
    Assert.Same(left, MoverType.ComposeCho(left, MoverType.LeftMover));
    Assert.Equal(MoverType.NonMover, MoverType.ComposeCho(left, MoverType.RightMover));
    Assert.Same(left, MoverType.ComposePar(left, MoverType.LeftMover));
    Assert.Equal(MoverType.NonMover, MoverType.ComposePar(MoverType.BothMover, left));

    // A loop gives a new instance equal to its operand.
    MoverType loop = MoverType.ComposeLoop(left);
    Assert.Equal(left, loop);
    Assert.NotSame(left, loop);
  }

  [Fact]
  public void SettersAndCloneKeepTheFixedFlags()
  {
    MoverType m = MoverType.NonMover;
    // Setting Both sets Right and Left; setting None clears both.
    m.Both = true;
    Assert.True(m.Right && m.Left);
    m.None = true;
    Assert.True(m.None);
    Assert.False(m.Right || m.Left);

    // BothFixed sets both fixed flags, and Clone and ComposeLoop carry them over.
    m.BothFixed = true;
    Assert.True(m.RightFixed && m.LeftFixed);
    MoverType clone = m.Clone();
    Assert.True(clone.BothFixed);
    Assert.True(MoverType.ComposeLoop(m).BothFixed);
    Assert.False(MoverType.RightMover.BothFixed);
  }

  [Fact]
  public void ComposeSeqGivesNullForFixedMoversAndUnlistedPairs()
  {
    MoverType fixedRight = MoverType.RightMover;
    fixedRight.BothFixed = true;
    // ComposeSeq gives null if either operand has both fixed flags set.
    Assert.Null(MoverType.ComposeSeq(fixedRight, MoverType.RightMover));
    Assert.Null(MoverType.ComposeSeq(MoverType.RightMover, fixedRight));

    // Only one side fixed still composes.
    MoverType halfFixed = MoverType.RightMover;
    // With only RightFixed set, composition goes ahead as usual.
    halfFixed.RightFixed = true;
    Assert.Equal(MoverType.RightMover, MoverType.ComposeSeq(halfFixed, MoverType.RightMover));

    // Pairs the sequential table does not list, and any null operand, give null; ComposePar of
    // Left and Right is null as well.
    Assert.Null(MoverType.ComposeSeq(MoverType.NonMover, MoverType.RightMover));
    Assert.Null(MoverType.ComposeSeq(MoverType.LeftMover, MoverType.RightMover));
    Assert.Null(MoverType.ComposeSeq(null, MoverType.RightMover));
    Assert.Null(MoverType.ComposeCho(MoverType.LeftMover, null));
    Assert.Null(MoverType.ComposePar(MoverType.LeftMover, MoverType.RightMover));
    Assert.Null(MoverType.ComposePar(null, MoverType.LeftMover));
    Assert.Null(MoverType.ComposeLoop(null));
  }

  [Fact]
  public void ComposeSeqLetsARightSecondMoverOverwriteNonMover()
  {
    // Both after Right gives Right, and NonMover after Right gives NonMover.
    Assert.Equal(MoverType.RightMover, MoverType.ComposeSeq(MoverType.RightMover, MoverType.BothMover));
    Assert.Equal(MoverType.NonMover, MoverType.ComposeSeq(MoverType.RightMover, MoverType.NonMover));
  }
}
