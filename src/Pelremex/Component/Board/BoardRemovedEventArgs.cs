/*
 * Carries the boxes and relations of one removal as read-only lists, keeping the lists the
 * constructor receives rather than copies.
 */
using System.Collections.Generic;
using Pelremex.Entities.Basic.UI.Board;

namespace Pelremex.Component.Board;

public sealed class BoardRemovedEventArgs<TBox, TRelation>
{
  public BoardRemovedEventArgs(IReadOnlyList<Box<TBox>> boxes, IReadOnlyList<Relation<TRelation>> relations)
  {
    Boxes = boxes;
    Relations = relations;
  }

  public IReadOnlyList<Box<TBox>> Boxes { get; }

  public IReadOnlyList<Relation<TRelation>> Relations { get; }
}
