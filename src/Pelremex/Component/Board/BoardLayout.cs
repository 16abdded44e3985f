using Pelremex.Entities.Basic.UI.Board;

namespace Pelremex.Component.Board;

/// <summary>
/// Lays out a finished board: places its boxes and updates the vertices of its links,
/// using layer-based (Sugiyama-style) layout — layers are ranked, dummy nodes break
/// long edges, crossings are minimized by barycenter and transposition sweeps, positions are
/// compacted, and link vertices follow the dummy nodes.
/// </summary>
public static class BoardLayout
{
    /// <summary>
    /// Width and height of the invisible nodes inserted on long edges.
    /// </summary>
    private const float DummySize = 16f;

    /// <summary>
    /// Number of sweeps used when minimizing edge crossings.
    /// </summary>
    private const int Sweeps = 24;

    /// <summary>
    /// Arranges the board in place: moves its boxes and updates its links' vertices.
    /// </summary>
    public static void Arrange<TBox, TRelation>(Board<TBox, TRelation> board, BoardLayoutOptions? options = null)
    {
        Arrange(board.Boxes, board.Relations ?? [], options ?? new BoardLayoutOptions());
    }

    /// <summary>
    /// Arranges boxes and links in place: moves the boxes and updates every link's vertices.
    /// </summary>
    public static void Arrange(
        IEnumerable<BoxSettings> boxes, IEnumerable<RelationSettings> relations, BoardLayoutOptions options)
    {
        // Boxes without an Id are left untouched. Of several boxes sharing an Id, only the first
        // is arranged.
        var all = boxes.Where(b => b?.Id is not null).GroupBy(b => b.Id!).Select(g => g.First()).ToList();
        if (all.Count == 0)
        {
            return;
        }

        bool row = options.Direction is BoardLayoutDirection.LeftToRight;
        var byId = all.ToDictionary(b => b.Id!);
        // Self-links and links to unknown boxes are dropped, so every link kept has two distinct,
        // known ends.
        var links = relations.Where(r => r != null)
            .Where(r => r.BoxIdA is not null && r.BoxIdB is not null && r.BoxIdA != r.BoxIdB
                && byId.ContainsKey(r.BoxIdA!) && byId.ContainsKey(r.BoxIdB!))
            .ToList();

        var groups = Components(all, links);
        float left = options.Left, top = options.Top, rowHeight = 0f;
        // Linked groups come first, largest first, and single boxes fill in after them.
        foreach (var (boxGroup, linkGroup) in groups.OrderByDescending(g => g.Links.Count > 0).ThenByDescending(g => g.Boxes.Count))
        {
            var (width, height) = LayoutGroup(boxGroup, linkGroup, options, row);
            // The left > options.Left test puts at least one group on every row, even one wider
            // than MaxWidth, so the loop never wraps forever.
            if (left > options.Left && left + width > options.Left + options.MaxWidth)
            {
                left = options.Left;
                top += rowHeight + options.GroupSpacing;
                rowHeight = 0f;
            }
            Translate(boxGroup, linkGroup, left, top);
            // Single boxes are packed at BoxSpacing; linked groups keep the wider GroupSpacing.
            left += width + (linkGroup.Count > 0 ? options.GroupSpacing : options.BoxSpacing);
            rowHeight = Math.Max(rowHeight, height);
        }
    }

    private sealed class Node
    {
        public int Index;
        public BoxSettings? Box;
        public readonly List<Node> Up = [];
        public readonly List<Node> Down = [];
        public float Size, Depth;
        public int Layer, Order;
        public float Position;
    }

    private sealed class Edge
    {
        public RelationSettings Relation = null!;
        public List<Node> Chain = [];
        public bool Reversed;
    }

    private sealed record Group(List<BoxSettings> Boxes, List<RelationSettings> Links);

    /// <summary>
    /// Groups boxes into link-connected components (then isolated boxes).
    /// </summary>
    private static List<Group> Components(List<BoxSettings> boxes, List<RelationSettings> links)
    {
        var parent = boxes.ToDictionary(b => b.Id!, b => b.Id!);
        string Find(string id)
        {
            while (parent[id] != id) id = parent[id] = parent[parent[id]];
            return id;
        }
        foreach (var r in links)
        {
            string a = Find(r.BoxIdA!), b = Find(r.BoxIdB!);
            if (a != b) parent[a] = b;
        }
        var components = boxes.GroupBy(b => Find(b.Id!)).Select(g => g.ToList()).ToList();
        var groups = new List<Group>();
        var isolated = new List<BoxSettings>();
        foreach (var comp in components)
        {
            var ids = comp.Select(b => b.Id!).ToHashSet();
            // Checking only BoxIdA is enough: union-find put both ends of every link in the same
            // component.
            var compLinks = links.Where(l => ids.Contains(l.BoxIdA!)).ToList();
            if (compLinks.Count == 0) isolated.AddRange(comp);
            else groups.Add(new Group(comp, compLinks));
        }
        // Isolated boxes each become a group of their own, after all linked groups.
        groups.AddRange(isolated.Select(b => new Group([b], [])));
        return groups;
    }

    /// <summary>
    /// Moves boxes and link vertices by the given offset.
    /// </summary>
    private static void Translate(List<BoxSettings> boxes, List<RelationSettings> links, float dx, float dy)
    {
        foreach (var box in boxes)
        {
            box.X += dx;
            box.Y += dy;
        }
        foreach (var r in links)
            foreach (var vertex in r.Vertices ?? [])
            {
                vertex.X += dx;
                vertex.Y += dy;
            }
    }

    /// <summary>
    /// Lays out a group: ranks, crossings, positions, and link vertices.
    /// </summary>
    private static (float Width, float Height) LayoutGroup(
        List<BoxSettings> boxes, List<RelationSettings> links, BoardLayoutOptions options, bool horizontal)
    {
        var nodes = boxes.Select((b, i) => new Node { Index = i, Box = b, Size = horizontal ? b.Height : b.Width, Depth = horizontal ? b.Width : b.Height }).ToList();
        var nodeById = nodes.ToDictionary(n => n.Box!.Id!);

        if (links.Count == 0)
        {
            foreach (var n in nodes) { n.Box!.X = 0; n.Box.Y = 0; }
            // A group without links is one box, which Arrange places at the cursor. It is reset to
            // 0,0 here because Translate adds the offset.
            return (boxes[0].Width, boxes[0].Height);
        }

        var reversed = BackEdges(nodes, links, nodeById);
        AssignLayers(nodes, links, nodeById, reversed);
        BalanceLayers(nodes, links, nodeById, reversed);

        var all = new List<Node>(nodes);
        var edges = new List<Edge>();
        foreach (var link in links)
        {
            var source = nodeById[link.BoxIdA!];
            var target = nodeById[link.BoxIdB!];
            bool reversedEdge = reversed.Contains(link);
            // Reversed links are laid out top to bottom like the others. Their vertices are
            // flipped back later, so they still run from BoxIdA to BoxIdB.
            var (tail, head) = reversedEdge ? (target, source) : (source, target);
            // After BalanceLayers a link can join nodes on the same layer. It gets no dummies and
            // ends up with no vertices.
            if (tail.Layer == head.Layer)
            {
                edges.Add(new Edge { Relation = link, Chain = [tail, head], Reversed = reversedEdge });
                continue;
            }
            var chain = new List<Node> { tail };
            var previous = tail;
            for (int layer = tail.Layer + 1; layer < head.Layer; layer++)
            {
                // A Depth of 0 lets dummies take no room along the layer axis; only real boxes
                // widen a layer.
                var dummy = new Node { Index = all.Count, Size = DummySize, Depth = 0, Layer = layer };
                all.Add(dummy);
                Connect(previous, dummy);
                chain.Add(dummy);
                previous = dummy;
            }
            Connect(previous, head);
            chain.Add(head);
            edges.Add(new Edge { Relation = link, Chain = chain, Reversed = reversedEdge });
        }

        var layers = all.GroupBy(n => n.Layer).OrderBy(g => g.Key).Select(g => g.ToList()).ToList();
        InitialOrder(layers);
        MinimizeCrossings(layers);
        AssignPositions(layers, options.BoxSpacing);

        var layerOffset = new float[layers.Count];
        var layerDepth = layers.Select(l => l.Max(n => n.Depth)).ToArray();
        for (int i = 1; i < layers.Count; i++)
            layerOffset[i] = layerOffset[i - 1] + layerDepth[i - 1] + options.LayerSpacing;

        // Shifting by the leftmost edge puts the group's cross extent at 0..crossMax before
        // Translate moves it.
        float crossMin = all.Min(n => n.Position - n.Size / 2), crossMax = 0f;
        foreach (var n in all)
        {
            n.Position -= crossMin;
            crossMax = Math.Max(crossMax, n.Position + n.Size / 2);
        }

        foreach (var n in nodes)
        {
            // Boxes are centred inside their layer's depth, so layers with mixed box sizes line up
            // on their middle.
            float cross = layerOffset[n.Layer] + (layerDepth[n.Layer] - n.Depth) / 2;
            float across = n.Position - n.Size / 2;
            n.Box!.X = horizontal ? cross : across;
            n.Box.Y = horizontal ? across : cross;
        }
        foreach (var edge in edges)
        {
            var points = options.UseVertices
                ? edge.Chain.Skip(1).Take(edge.Chain.Count - 2).Select(n =>
                {
                    float offset = layerOffset[n.Layer] + layerDepth[n.Layer] / 2;
                    return horizontal ? (x: offset, y: n.Position) : (x: n.Position, y: offset);
                }).ToList()
                : [];
            // Vertices were produced tail to head; reversing them restores the order from BoxIdA
            // to BoxIdB.
            if (edge.Reversed) points.Reverse();
            // Existing vertices are reused in their order; their positions are recomputed.
            var previous = (edge.Relation.Vertices ?? []).OrderBy(v => v.Order).ToList();
            var vertices = new List<Vertex>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                // Surplus old vertices are dropped. Missing ones are created and numbered from 1.
                var vertex = i < previous.Count ? previous[i] : new Vertex();
                vertex.X = points[i].x;
                vertex.Y = points[i].y;
                vertex.Order = i + 1;
                vertices.Add(vertex);
            }
            edge.Relation.Vertices = vertices;
        }

        // layerOffset[^1] is the start of the last layer, so adding its depth gives the full
        // length along the layer axis.
        float total = layerOffset[^1] + layerDepth[^1];
        return horizontal ? (total, crossMax) : (crossMax, total);
    }

    private static void Connect(Node upper, Node lower)
    {
        upper.Down.Add(lower);
        lower.Up.Add(upper);
    }

    /// <summary>
    /// Finds the links to reverse so that the remaining graph is acyclic (depth-first search).
    /// A link from a box to an ancestor is a back edge: it would close a cycle.
    /// </summary>
    private static HashSet<RelationSettings> BackEdges(
        List<Node> nodes, List<RelationSettings> links, Dictionary<string, Node> nodeById)
    {
        var outgoing = nodes.ToDictionary(n => n, _ => new List<(Node, RelationSettings)>());
        var incoming = nodes.ToDictionary(n => n, _ => 0);
        foreach (var link in links)
        {
            var source = nodeById[link.BoxIdA!];
            var target = nodeById[link.BoxIdB!];
            outgoing[source].Add((target, link));
            incoming[target]++;
        }

        var back = new HashSet<RelationSettings>();
        var state = new Dictionary<Node, int>();
        // Begin at the boxes no link points into, then the rest.
        foreach (var root in nodes.OrderBy(n => incoming[n] > 0))
        {
            if (state.ContainsKey(root)) continue;
            // (node, index of the next child to visit)
            var stack = new Stack<(Node Node, int Child)>();
            stack.Push((root, 0));
            state[root] = 1;
            while (stack.Count > 0)
            {
                var (node, child) = stack.Pop();
                var edges = outgoing[node];
                if (child < edges.Count)
                {
                    // The parent is pushed back with its next child index before the child is
                    // pushed. The child is then fully explored before the parent's next link,
                    // which matches recursive depth-first search without using recursion.
                    stack.Push((node, child + 1));
                    var (next, link) = edges[child];
                    if (!state.ContainsKey(next))
                    {
                        state[next] = 1;
                        stack.Push((next, 0));
                    }
                    else if (state[next] == 1) back.Add(link); // points into the current path
                }
                else state[node] = 2;
            }
        }
        return back;
    }

    /// <summary>
    /// Assigns every node a layer: a link always points to a later layer, and a node sits on the
    /// layer right below the lowest of its parents. Back edges are ignored while ranking.
    /// </summary>
    private static void AssignLayers(
        List<Node> nodes, List<RelationSettings> links, Dictionary<string, Node> nodeById,
        HashSet<RelationSettings> reversed)
    {
        var successors = nodes.ToDictionary(n => n, _ => new List<Node>());
        var indegree = nodes.ToDictionary(n => n, _ => 0);
        foreach (var link in links)
        {
            var source = nodeById[link.BoxIdA!];
            var target = nodeById[link.BoxIdB!];
            var (from, to) = reversed.Contains(link) ? (target, source) : (source, target);
            // Self-links and duplicate directed links are dropped. Otherwise indegree would count
            // them twice, and the ranking loop below would never free a duplicate's target.
            if (from == to || successors[from].Contains(to)) continue;
            successors[from].Add(to);
            indegree[to]++;
        }

        var queue = new Queue<Node>(nodes.Where(n => indegree[n] == 0));
        foreach (var n in nodes) n.Layer = 0;
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            foreach (var next in successors[node])
            {
                next.Layer = Math.Max(next.Layer, node.Layer + 1);
                if (--indegree[next] == 0) queue.Enqueue(next);
            }
        }

        // Nodes without predecessors move down to just above their nearest successor.
        var feeders = new HashSet<Node>(successors.Values.SelectMany(s => s));
        // Done from the deepest layer up, so a successor that is itself a source has already moved
        // down before its own sources are placed above it.
        foreach (var node in nodes.OrderByDescending(n => n.Layer))
        {
            if (successors[node].Count > 0 && !feeders.Contains(node))
                node.Layer = Math.Max(node.Layer, successors[node].Min(s => s.Layer) - 1);
        }
    }

    /// <summary>
    /// Moves every node to the median of the layers its neighbours suggest, within the range that
    /// keeps its predecessors above and its successors below. The passes stop once no node moves.
    /// Back edges are ignored.
    /// </summary>
    private static void BalanceLayers(
        List<Node> nodes, List<RelationSettings> links, Dictionary<string, Node> nodeById,
        HashSet<RelationSettings> reversed)
    {
        var preds = nodes.ToDictionary(n => n, _ => new List<Node>());
        var succs = nodes.ToDictionary(n => n, _ => new List<Node>());
        foreach (var link in links)
        {
            var source = nodeById[link.BoxIdA!];
            var target = nodeById[link.BoxIdB!];
            var (from, to) = reversed.Contains(link) ? (target, source) : (source, target);
            if (from == to) continue;
            succs[from].Add(to);
            preds[to].Add(from);
        }
        for (int pass = 0; pass < 4; pass++)
        {
            bool moved = false;
            foreach (var node in nodes)
            {
                var above = preds[node];
                var below = succs[node];
                if (above.Count + below.Count == 0) continue;
                int floor = above.Count > 0 ? above.Max(p => p.Layer) + 1 : int.MinValue;
                int ceiling = below.Count > 0 ? below.Min(s => s.Layer) - 1 : int.MaxValue;
                // A node with only successors, or only predecessors, gets a one-layer range. It
                // stays next to its nearest neighbour on that side.
                if (floor == int.MinValue) floor = ceiling;
                if (ceiling == int.MaxValue) ceiling = floor;
                // Skipped when its neighbours leave no free layer between them; moving it would
                // put a link inside one layer or make it point upward.
                if (floor > ceiling) continue;
                var sides = above.Select(p => p.Layer + 1).Concat(below.Select(s => s.Layer - 1)).OrderBy(l => l).ToList();
                // With an even count this takes the upper of the two middle values. Example:
                // suggestions 2, 3, 5, 6 give 5 before clamping.
                int target = Math.Clamp(sides[sides.Count / 2], floor, ceiling);
                if (target != node.Layer)
                {
                    node.Layer = target;
                    moved = true;
                }
            }
            if (!moved) break;
        }
        // Renumber the layers so that none of them is empty.
        var compact = nodes.Select(n => n.Layer).Distinct().OrderBy(l => l).Select((l, i) => (l, i))
            .ToDictionary(x => x.l, x => x.i);
        foreach (var node in nodes) node.Layer = compact[node.Layer];
    }

    /// <summary>
    /// Initial order inside each layer: by the average position of the predecessors in the layer
    /// above; nodes without predecessors come last.
    /// </summary>
    private static void InitialOrder(List<List<Node>> layers)
    {
        foreach (var layer in layers)
        {
            // Layers are handled top down, so the upper layer's Order is already final here. On
            // the first layer Up is empty and the index order is kept.
            var ordered = layer.OrderBy(n => n.Up.Count > 0 ? n.Up.Average(u => (double)u.Order) : double.MaxValue)
                .ThenBy(n => n.Index).ToList();
            layer.Clear();
            layer.AddRange(ordered);
            for (int i = 0; i < layer.Count; i++) layer[i].Order = i;
        }
    }

    /// <summary>
    /// Reorders the nodes inside each layer to approach a minimum number of edge crossings.
    /// </summary>
    private static void MinimizeCrossings(List<List<Node>> layers)
    {
        var best = layers.Select(l => l.ToList()).ToList();
        long bestCrossings = Crossings(layers);
        // Starting orders: the initial order, its reverse, a depth-first order and, for smaller
        // graphs, a few seeded shuffles. The order with the fewest crossings is kept.
        var seeds = new List<List<List<Node>>>
        {
            layers.Select(l => l.ToList()).ToList(),
            layers.Select(l => l.AsEnumerable().Reverse().ToList()).ToList(),
            DepthFirstOrder(layers),
        };
        var random = new Random(17);
        // Shuffled starts are used only when the graph has at most 150 nodes, dummies included, to
        // bound the work. A fixed seed makes the layout repeatable for the same input.
        int seedCount = layers.Sum(l => l.Count) > 150 ? 0 : 4;
        for (int seed = 0; seed < seedCount; seed++)
            seeds.Add(layers.Select(l => l.OrderBy(_ => random.Next()).ToList()).ToList());
        foreach (var start in seeds)
        {
            // Stops early once a start order reaches zero crossings, since nothing can beat it.
            if (bestCrossings == 0) break;
            for (int i = 0; i < layers.Count; i++) SetOrder(layers[i], start[i]);
            for (int sweep = 0; sweep < Sweeps && bestCrossings > 0; sweep++)
            {
                // Sweeps alternate direction on every pass, and switch between barycenter and
                // median every two passes.
                bool downward = sweep % 2 == 0, median = (sweep / 2) % 2 == 1;
                if (downward)
                    for (int i = 1; i < layers.Count; i++)
                        SortByKey(layers[i], n => n.Up, median);
                else
                    for (int i = layers.Count - 2; i >= 0; i--)
                        SortByKey(layers[i], n => n.Down, median);
                Transpose(layers);
                long crossings = Crossings(layers);
                if (crossings < bestCrossings)
                {
                    bestCrossings = crossings;
                    best = layers.Select(l => l.ToList()).ToList();
                }
            }
        }
        for (int i = 0; i < layers.Count; i++)
        {
            layers[i].Clear();
            layers[i].AddRange(best[i]);
            for (int j = 0; j < layers[i].Count; j++) layers[i][j].Order = j;
        }
    }

    private static void SetOrder(List<Node> layer, List<Node> order)
    {
        layer.Clear();
        layer.AddRange(order);
        for (int i = 0; i < layer.Count; i++) layer[i].Order = i;
    }

    /// <summary>
    /// A pre-order that finishes a node's branch before turning to the next parent.
    /// </summary>
    private static List<List<Node>> DepthFirstOrder(List<List<Node>> layers)
    {
        var seen = new HashSet<Node>();
        var order = layers.Select(_ => new List<Node>()).ToList();
        void Visit(Node node)
        {
            if (!seen.Add(node)) return;
            // FindIndex scans the layers for each node; this costs the number of layers times the
            // layer size per visit.
            order[layers.FindIndex(l => l.Contains(node))].Add(node);
            foreach (var child in node.Down.OrderBy(n => n.Order)) Visit(child);
        }
        foreach (var layer in layers)
            foreach (var node in layer.OrderBy(n => n.Order)) Visit(node);
        return order;
    }

    /// <summary>
    /// Swaps neighbouring nodes inside each layer while that reduces the crossings.
    /// </summary>
    private static void Transpose(List<List<Node>> layers)
    {
        bool improved = true;
        for (int pass = 0; improved && pass < 6; pass++)
        {
            improved = false;
            for (int l = 0; l < layers.Count; l++)
            {
                var layer = layers[l];
                for (int i = 0; i + 1 < layer.Count; i++)
                {
                    var a = layer[i];
                    var b = layer[i + 1];
                    // Swaps only on a strict improvement, so equal pairs never swap back and
                    // forth. Only this pair's own edges change, so comparing them is enough.
                    if (PairCrossings(b, a) < PairCrossings(a, b))
                    {
                        layer[i] = b;
                        layer[i + 1] = a;
                        a.Order = i + 1;
                        b.Order = i;
                        improved = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Crossings between the edges of u and those of v when u stands left of v.
    /// </summary>
    private static int PairCrossings(Node u, Node v)
    {
        int crossings = 0;
        foreach (var a in u.Up)
            foreach (var b in v.Up)
                if (a.Order > b.Order) crossings++;
        foreach (var a in u.Down)
            foreach (var b in v.Down)
                if (a.Order > b.Order) crossings++;
        return crossings;
    }

    /// <summary>
    /// Sorts the nodes of a layer by the barycenter or median of their neighbours in the adjacent layer.
    /// </summary>
    private static void SortByKey(List<Node> layer, Func<Node, List<Node>> neighbors, bool median)
    {
        double Key(Node n)
        {
            var adjacent = neighbors(n);
            // Nodes with no neighbour on that side keep their current index as the key, so they
            // stay roughly where they are.
            if (adjacent.Count == 0) return n.Order;
            if (!median) return adjacent.Average(a => (double)a.Order);
            var orders = adjacent.Select(a => (double)a.Order).OrderBy(o => o).ToList();
            return orders.Count % 2 == 1 ? orders[orders.Count / 2] : (orders[orders.Count / 2 - 1] + orders[orders.Count / 2]) / 2;
        }
        var keys = layer.ToDictionary(n => n, Key);
        // Ties keep the current order, so nodes with equal keys do not swap and the sort stays
        // stable across sweeps.
        var sorted = layer.OrderBy(n => keys[n]).ThenBy(n => n.Order).ToList();
        layer.Clear();
        layer.AddRange(sorted);
        for (int i = 0; i < layer.Count; i++) layer[i].Order = i;
    }

    /// <summary>
    /// Number of crossings between adjacent layers, counted with a binary indexed tree over the downward links.
    /// </summary>
    private static long Crossings(List<List<Node>> layers)
    {
        long total = 0;
        for (int l = 0; l + 1 < layers.Count; l++)
        {
            var pairs = layers[l].SelectMany(u => u.Down.Select(v => (u.Order, v.Order))).OrderBy(e => e.Item1).ThenBy(e => e.Item2).Select(e => e.Item2).ToList();
            var tree = new int[layers[l + 1].Count + 1];
            // Pairs are sorted by upper order, then lower order, and scanned from the right end.
            // Each pair counts the pairs already scanned whose lower end lies strictly left of its
            // own; those come from a later upper node and so cross it. Pairs that share an end do
            // not count.
            for (int i = pairs.Count - 1; i >= 0; i--)
            {
                for (int j = pairs[i]; j > 0; j -= j & -j) total += tree[j];
                // The tree is indexed from 1, so lower order k is stored at k + 1. Querying up to
                // pairs[i] then sums exactly the orders below pairs[i].
                for (int j = pairs[i] + 1; j < tree.Length; j += j & -j) tree[j]++;
            }
        }
        return total;
    }

    /// <summary>
    /// Assigns a cross position to every node: order and spacing inside each layer, then compaction
    /// sweeps that pull every node toward its neighbours without crossing.
    /// </summary>
    private static void AssignPositions(List<List<Node>> layers, float spacing)
    {
        foreach (var layer in layers)
        {
            // Each layer starts centred on 0 with its nodes at exactly the minimum gap.
            float used = layer.Sum(n => n.Size) + spacing * (layer.Count - 1);
            float cursor = -used / 2;
            foreach (var node in layer)
            {
                node.Position = cursor + node.Size / 2;
                cursor += node.Size + spacing;
            }
        }

        for (int sweep = 0; sweep < 16; sweep++)
        {
            bool down = sweep % 2 == 0;
            // Downward sweeps place layers 1..n-1 from their upper neighbours; upward sweeps place
            // n-2..0 from their lower neighbours. The first layer moves only on upward sweeps.
            foreach (int l in down ? Enumerable.Range(1, layers.Count - 1) : Enumerable.Range(0, layers.Count - 1).Reverse())
                Place(layers[l], n => down ? n.Up : n.Down, spacing);
        }
    }

    /// <summary>
    /// Places a layer at the barycenter of its neighbours' positions, keeping the order and the gaps.
    /// </summary>
    private static void Place(List<Node> layer, Func<Node, List<Node>> neighbors, float spacing)
    {
        int n = layer.Count;
        var targets = new float[n];
        for (int i = 0; i < n; i++)
        {
            var adjacent = neighbors(layer[i]);
            if (adjacent.Count == 0) { targets[i] = layer[i].Position; continue; }
            float sum = 0, weights = 0;
            foreach (var a in adjacent)
            {
                // Dummy-to-dummy links weigh 8 and links with one dummy weigh 2, so long edges
                // pull harder toward straight lines than plain box links do.
                float weight = layer[i].Box is null && a.Box is null ? 8f : layer[i].Box is null || a.Box is null ? 2f : 1f;
                sum += a.Position * weight;
                weights += weight;
            }
            targets[i] = sum / weights;
        }

        var from = new float[n];
        var to = new float[n];
        // The forward pass pushes nodes right until each keeps its gap to the left neighbour. The
        // backward pass pushes nodes left until each keeps its gap to the right neighbour.
        // Averaging the two keeps the order and the gaps, because both arrays already hold them.
        // Example with targets 0 and 0 and a gap of 10: from is 0, 10 and to is -10, 0, which
        // gives -5 and 5.
        for (int i = 0; i < n; i++)
            from[i] = i == 0 ? targets[i] : Math.Max(targets[i], from[i - 1] + Gap(layer, i - 1, spacing));
        for (int i = n - 1; i >= 0; i--)
            to[i] = i == n - 1 ? targets[i] : Math.Min(targets[i], to[i + 1] - Gap(layer, i, spacing));
        for (int i = 0; i < n; i++) layer[i].Position = (from[i] + to[i]) / 2;
    }

    private static float Gap(List<Node> layer, int i, float spacing) =>
        layer[i].Size / 2 + layer[i + 1].Size / 2 + (layer[i].Box is null || layer[i + 1].Box is null ? spacing / 2 : spacing);
}
