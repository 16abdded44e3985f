/*
 * Pairs a relation with a Cancel flag, false by default, that whoever receives these arguments may
 * set.
 */
using Pelremex.Entities.Basic.UI.Board;

namespace Pelremex.Component.Board;

public sealed class BoardConnectEventArgs<TRelation>
{
  public BoardConnectEventArgs(Relation<TRelation> relation) => Relation = relation;

  public Relation<TRelation> Relation { get; }

  public bool Cancel { get; set; }
}
