/*
 * Hosts an editable diagram of boxes joined by relations, keeping a Board object in sync with a
 * JavaScript controller that handles dragging, area selection, connecting, anchors, vertices,
 * wheel zoom and resizing and calls back through the JSInvokable methods. OnParametersSet indexes
 * the board into id and key maps, then every edit mutates the board in place, rebuilds those maps
 * when the structure changes, recomputes the canvas size in UpdateLayout and ends in
 * NotifyChangeAsync, which snapshots the state for undo and raises OnChangeBoard. Undo and redo
 * walk a bounded list of snapshots that hold references to the same box, relation and vertex
 * objects and write the saved geometry back into them. The JS controller only exists after the
 * first render, so the menu, export and coordinate calls return early or throw until then.
 */
using Pelremex.Entities.Basic.UI.Board;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text.Json;

namespace Pelremex.Component.Board;

public partial class PelremexBoard<TBox, TRelation> : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Which context menu is open, if any; only one is open at a time and CloseMenu maps the kind
    /// back to its status callback.
    /// </summary>
    private enum MenuKind { None, Board, Box, Vertex, Relation }

    private static readonly string ModulePath = PelremexModule.Path("./_content/Pelremex.Component.Board/PelremexBoard.razor.js");

    /// <summary>
    /// Box lookup by id, rebuilt from _board.Boxes by OnStructureChanged and patched by
    /// RefreshMaps; the JS callbacks use it to ignore ids the board no longer has.
    /// </summary>
    private readonly Dictionary<string, Box<TBox>> _boxesById = new();
    /// <summary>
    /// Ids of selected boxes; OnStructureChanged drops ids that vanish from the board, and
    /// OnSelectArea skips ids hidden by the filter.
    /// </summary>
    private readonly HashSet<string> _selected = new();
    /// <summary>
    /// Relations by the synthetic key from RelationKey, which the JS side sends back in OnVertexAdd
    /// and OnAnchorEnd.
    /// </summary>
    private readonly Dictionary<string, Relation<TRelation>> _relationsByKey = new();
    /// <summary>
    /// Gives each relation instance one key for as long as the instance lives, without storing
    /// anything on the relation; a replacement object for the same link gets a new key.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Relation<TRelation>, string> _relationKeys = new();
    private Pelremex.Entities.Basic.UI.Board.Board<TBox, TRelation>? _board;
    private int _nextRelationKey;
    /// <summary>
    /// Ids of boxes whose name does not match the search text; UpdateFilter replaces the whole set
    /// each time instead of editing it.
    /// </summary>
    private HashSet<string> _hiddenIds = new();
    private float _referenceScale = 0.1F;
    /// <summary>
    /// Holds the copied box objects themselves, not clones, so a paste reads their geometry at
    /// paste time.
    /// </summary>
    private List<Box<TBox>> _clipboard = new();
    private readonly List<HistoryEntry> _history = new();
    /// <summary>
    /// Position of the current snapshot in _history; -1 means empty, and undo is only possible
    /// above 0.
    /// </summary>
    private int _historyIndex = -1;

    private bool _hasFilter;

    /// <summary>
    /// Both counters are only ever incremented: _version on visible or structural changes and
    /// _geometryVersion on every UpdateLayout call.
    /// </summary>
    private int _version;
    private int _geometryVersion;
    /// <summary>
    /// Last ComputeSignature value, compared in OnParametersSet to spot boxes or relations added or
    /// removed without a new Board reference.
    /// </summary>
    private int _structureSignature;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;

    private ElementReference _contentRef;
    private ElementReference _boardRef;
    private ElementReference _canvasRef;
    private ElementReference _menuRef;
    private SearchComponent? _search;
    private IJSObjectReference? _module;
    private IJSObjectReference? _controller;
    private DotNetObjectReference<PelremexBoard<TBox, TRelation>>? _dotNetRef;

    private float _canvasWidth;
    private float _canvasHeight;
    private float _svgWidth;
    private float _boardClientWidth;
    private float _boardClientHeight;
    private bool _arranging;
    private bool _hasArrows;
    private bool _hasLabels;
    private int _pasteCount;

    private MenuKind _menu;
    private double _menuX;
    private double _menuY;
    private bool _fitMenuPending;

    private bool statusSearch;
    private string filterText = string.Empty;

    /// <summary>
    /// Returns a new list each read, so callers cannot change the selection through it.
    /// </summary>
    public List<string> _idBoxesSelected => _selected.ToList();

    [Parameter]
    public Pelremex.Entities.Basic.UI.Board.Board<TBox, TRelation>? Board { get; set; }

    [Parameter]
    public RenderFragment<Box<TBox>>? BoxRender { get; set; }

    [Parameter]
    public RenderFragment<float>? BackgroundContent { get; set; }

    [Parameter]
    public bool ZoomStatus { get; set; }

    [Parameter]
    public string? CssClass { get; set; }

    [Parameter]
    public string? CssStyle { get; set; }

    [Parameter]
    public bool BoxDelay { get; set; }

    [Parameter]
    public bool ScaleContent { get; set; }

    [Parameter]
    public bool ShowGuides { get; set; }

    [Parameter]
    public bool ShowBoardContextMenu { get; set; }

    [Parameter]
    public bool ShowBoxContextMenu { get; set; }

    [Parameter]
    public bool ShowVertexContextMenu { get; set; }

    [Parameter]
    public bool ShowRelationContextMenu { get; set; }

    [Parameter]
    public RenderFragment? BoardContextMenu { get; set; }

    [Parameter]
    public RenderFragment? BoxContextMenu { get; set; }

    [Parameter]
    public RenderFragment? VertexContextMenu { get; set; }

    [Parameter]
    public RenderFragment? RelationContextMenu { get; set; }

    [Parameter]
    public RenderFragment? LoadComponent { get; set; }

    [Parameter]
    public bool DiscontinueLine { get; set; }

    [Parameter]
    public RelationAnchor RelationAnchor { get; set; }

    [Parameter]
    public RelationLineStyle LineStyle { get; set; }

    [Parameter]
    public RelationArrow RelationArrow { get; set; }

    [Parameter]
    public RenderFragment<Relation<TRelation>>? RelationRender { get; set; }

    [Parameter]
    public bool AllowConnect { get; set; }

    [Parameter]
    public EventCallback<BoardConnectEventArgs<TRelation>> OnConnect { get; set; }

    [Parameter]
    public EventCallback<RelationAnchorChange<TRelation>> OnChangeAnchor { get; set; }

    [Parameter]
    public BoardBackgroundDrag BackgroundDrag { get; set; }

    [Parameter]
    public float SnapToGrid { get; set; }

    [Parameter]
    public bool SnapToBoxes { get; set; }

    [Parameter]
    public Func<TBox, TBox>? CloneBox { get; set; }

    [Parameter]
    public Func<TRelation, TRelation>? CloneRelation { get; set; }

    [Parameter]
    public EventCallback<IReadOnlyList<Box<TBox>>> OnBoxesAdded { get; set; }

    [Parameter]
    public EventCallback<BoardRemovedEventArgs<TBox, TRelation>> OnBoxesRemoved { get; set; }

    [Parameter]
    public bool EditAnchors { get; set; }

    [Parameter]
    public bool EditVertices { get; set; }

    [Parameter]
    public EventCallback<Relation<TRelation>> OnChangeVertices { get; set; }

    [Parameter]
    public string? TextPlaceholderSearch { get; set; }

    [Parameter]
    public EventCallback<bool> OnChangeZoomStatus { get; set; }

    [Parameter]
    public EventCallback<float> OnChangeScale { get; set; }

    [Parameter]
    public EventCallback<Position> OnOpenBoardContextMenu { get; set; }

    [Parameter]
    public EventCallback<(string, Position)> OnOpenBoxContextMenu { get; set; }

    [Parameter]
    public EventCallback<(string, Position)> OnOpenVertexContextMenu { get; set; }

    [Parameter]
    public EventCallback<(string, string, Position)> OnOpenRelationContextMenu { get; set; }

    [Parameter]
    public EventCallback<bool> OnChangeBoardContextMenuStatus { get; set; }

    [Parameter]
    public EventCallback<bool> OnChangeBoxContextMenuStatus { get; set; }

    [Parameter]
    public EventCallback<bool> OnChangeVertexContextMenuStatus { get; set; }

    [Parameter]
    public EventCallback<bool> OnChangeRelationContextMenuStatus { get; set; }

    [Parameter]
    public EventCallback<Box<TBox>> OnDobleClickBox { get; set; }

    [Parameter]
    public EventCallback OnKeyDownDelete { get; set; }

    [Parameter]
    public EventCallback<Pelremex.Entities.Basic.UI.Board.Board<TBox, TRelation>> OnChangeBoard { get; set; }

    /// <summary>
    /// Maximum number of snapshots kept; zero or less turns history off in AddToHistory.
    /// </summary>
    [Parameter]
    public int LongMemory { get; set; } = 10;

    [Parameter]
    public bool ShowSearch { get; set; } = true;

    [Parameter]
    public bool ShowZoom { get; set; } = true;

    [Parameter]
    public bool EnableZoom { get; set; } = true;

    [Parameter]
    public BackgroundType BackgroundType { get; set; } = BackgroundType.Grid;

    [Parameter]
    public bool AllowClipboard { get; set; } = true;

    [Parameter]
    public bool AllowChangeScale { get; set; } = true;

    [Parameter]
    public string AriaLabel { get; set; } = "Board";

    [Parameter]
    public float MinWidth { get; set; } = 100f;

    [Parameter]
    public float MinHeight { get; set; } = 100f;

    [Parameter]
    public float MinTop { get; set; } = 10f;

    [Parameter]
    public float MinLeft { get; set; } = 10f;

    [Parameter]
    public float MaxBottom { get; set; } = float.MaxValue;

    [Parameter]
    public float MaxRight { get; set; } = float.MaxValue;

    /// <summary>
    /// A new Board reference resets selection, menu and history and starts history with the current
    /// state; the same reference with a changed signature rebuilds the maps and adds a snapshot;
    /// otherwise only replaced objects are re-indexed. All three paths then refresh the arrow and
    /// label flags and the layout.
    /// </summary>
    protected override void OnParametersSet()
    {
        // El board define el grafo. Cambiar SOLO los parámetros visuales o de
        // comportamiento (CssClass, CssStyle, BoxDelay, ScaleContent, flags de
        // menú, renders…) no debe tocar seleccionados ni historial.
        if (!ReferenceEquals(Board, _board))
        {
            _board      = Board;
            _selected.Clear();
            _menu       = MenuKind.None;
            _history.Clear();
            _historyIndex = -1;
            OnStructureChanged();
            AddToHistory();
        }
        else if (_board != null && ComputeSignature(_board) != _structureSignature)
        {
            // El consumidor añadió o borró cajas/relaciones sin reasignar Board.
            // Se rehacen los mapas y el historial para que la exportación, la
            // selección y el deshacer no se queden ciegos.
            OnStructureChanged();
            AddToHistory();
        }
        else
        {
            // Misma referencia sin cambio estructural: se reindexan los nodos
            // reemplazados antes de UpdateLayout.
            RefreshMaps();
        }
        // Flags and layout are recomputed on every parameter pass, since parameters such as
        // RelationArrow or RelationRender change them without touching the board.
        UpdateRelationFlags();
        _version++;
        UpdateLayout();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The module and controller need rendered element references, so they are created here;
        // the StateHasChanged re-renders once they exist.
        if (firstRender)
        {
            _dotNetRef = DotNetObjectReference.Create(this);
            _module = await JSRuntime.InvokeAsync<IJSObjectReference>("import", ModulePath);
            _controller = await _module.InvokeAsync<IJSObjectReference>("create", _contentRef, _boardRef, _canvasRef, _dotNetRef);
            StateHasChanged();
        }
        else if (_fitMenuPending && _controller != null && _menu != MenuKind.None)
        {
            _fitMenuPending = false;
            await _controller.InvokeVoidAsync("fitMenu", _menuRef);
        }
    }

    /// <summary>
    /// Full rebuild of both maps and the stored signature; call it after any add or remove of
    /// boxes, relations or vertices so the maps and the change detection in OnParametersSet stay
    /// accurate.
    /// </summary>
    private void OnStructureChanged()
    {
        _boxesById.Clear();
        if (_board != null)
        {
            foreach (var box in _board.Boxes)
            {
                _boxesById[box.Id] = box;
            }
            // Keeps the selection a subset of the boxes that still exist, for example after a
            // delete or an undo.
            _selected.RemoveWhere(id => !_boxesById.ContainsKey(id));
            _relationsByKey.Clear();
            if (_board.Relations != null)
            {
                foreach (var relation in _board.Relations)
                {
                    _relationsByKey[RelationKey(relation)] = relation;
                }
            }
            _structureSignature = ComputeSignature(_board);
        }
        // Re-applies the current search text so new boxes are hidden or shown at once.
        UpdateFilter();
    }

    // Reindexado ligero para el caso SIN cambio estructural: reasigna los nodos
    // reemplazados por el consumidor sin limpiar selección ni historial.
    private void RefreshMaps()
    {
        // Only adds or overwrites entries, never removes them, which is enough because a changed
        // set of ids would have gone through OnStructureChanged instead.
        if (_board == null) return;

        foreach (var box in _board.Boxes)
        {
            if (!_boxesById.TryGetValue(box.Id, out var existing) || !ReferenceEquals(existing, box))
            {
                _boxesById[box.Id] = box;
            }
        }
        if (_board.Relations != null)
        {
            foreach (var relation in _board.Relations)
            {
                var key = RelationKey(relation);
                if (!_relationsByKey.TryGetValue(key, out var existing) || !ReferenceEquals(existing, relation))
                {
                    _relationsByKey[key] = relation;
                }
            }
        }
    }

    /// <summary>
    /// Firma barata de la forma del grafo: cuenta cajas y relaciones y combina sus
    /// identificadores en orden. Detecta añadir o borrar sin enumerar propiedades.
    /// </summary>
    private static int ComputeSignature(Pelremex.Entities.Basic.UI.Board.Board<TBox, TRelation> board)
    {
        var hash = new HashCode();
        hash.Add(board.Boxes.Count);
        hash.Add(board.Relations?.Count ?? 0);
        foreach (var box in board.Boxes)
        {
            hash.Add(box.Id);
        }
        if (board.Relations != null)
        {
            foreach (var relation in board.Relations)
            {
                hash.Add(relation.BoxIdA);
                hash.Add(relation.BoxIdB);
                hash.Add(relation.Vertices?.Count ?? 0);
            }
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// With no board the null Id concatenates as empty and the id is just the suffix.
    /// </summary>
    private string MarkerId => _board?.Id + "-arrow";

    /// <summary>
    /// A relation's own Arrow takes priority; null falls back to the component-wide RelationArrow
    /// parameter.
    /// </summary>
    private RelationArrow ArrowOf(Relation<TRelation> relation) =>
        relation.Arrow ?? RelationArrow;

    private void UpdateRelationFlags()
    {
        var relations = _board?.Relations;
        _hasArrows = relations != null && relations.Count > 0
            && relations.Any(r => ArrowOf(r) != RelationArrow.None);
        // Labels count as present whenever a RelationRender template is supplied, even if no
        // relation has a Label.
        _hasLabels = relations != null && relations.Count > 0
            && (RelationRender != null
                || relations.Any(r => !string.IsNullOrEmpty(r.Label)));
    }

    /// <summary>
    /// Keys are "r" followed by a running counter, created on first request: the first relation
    /// seen gets "r1", the next "r2".
    /// </summary>
    private string RelationKey(Relation<TRelation> relation) =>
        _relationKeys.GetValue(relation, _ => "r" + ++_nextRelationKey);

    /// <summary>
    /// Grows the drawing to the furthest box edge, self-loop and vertex plus a margin, never below
    /// 10 by 10. Example: a box at X 100 with Width 50 gives svgWidth 160; at Scale 2 the canvas is
    /// 320 wide, and with a 1000 pixel board client width _svgWidth is max(160, 500) = 500.
    /// </summary>
    private void UpdateLayout()
    {
        _geometryVersion++;
        var svgWidth = 10F;
        var svgHeight = 10F;
        if (_board != null)
        {
            foreach (var box in _board.Boxes)
            {
                svgWidth = Math.Max(svgWidth, box.X + box.Width + 10);
                svgHeight = Math.Max(svgHeight, box.Y + box.Height + 10);
            }
            if (_board.Relations != null)
            {
                foreach (var relation in _board.Relations)
                {
                    // A relation from a box to itself draws a loop outside the box, so its radius
                    // scaled by 1.5 is added beyond the box's right and bottom edges.
                    if (relation.BoxIdA != null && relation.BoxIdA == relation.BoxIdB
                        && _boxesById.TryGetValue(relation.BoxIdA, out var self))
                    {
                        var loopR = RelationGeometry.SelfLoopRadius(self) * 1.5F;
                        svgWidth = Math.Max(svgWidth, self.X + self.Width + loopR);
                        svgHeight = Math.Max(svgHeight, self.Y + self.Height + loopR);
                    }
                    if (relation.Vertices != null)
                    {
                        foreach (var vertex in relation.Vertices)
                        {
                            svgWidth = Math.Max(svgWidth, vertex.X + 8);
                            svgHeight = Math.Max(svgHeight, vertex.Y + 8);
                        }
                    }
                }
            }
        }
        var scale = _board?.Scale ?? 1F;
        // The SVG covers at least the visible client area in board units, while _canvasWidth and
        // _canvasHeight only follow the content.
        _svgWidth = Math.Max(svgWidth, _boardClientWidth / scale);
        var svgAreaHeight = Math.Max(svgHeight, _boardClientHeight / scale);
        _canvasWidth = svgWidth * scale;
        _canvasHeight = svgHeight * scale;
        // Scale that fits the whole area into 190 by 120; for example, a 950 by 400 area gives
        // min(0.2, 0.3) = 0.2.
        _referenceScale = Math.Min(190F / _svgWidth, 120F / svgAreaHeight);
    }

    /// <summary>
    /// Shape of the box data the JS side sends to OnDragEnd.
    /// </summary>
    public sealed class BoxGeometry
    {
        public string Id { get; set; } = string.Empty;
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public sealed class VertexGeometry
    {
        public string Id { get; set; } = string.Empty;
        public float X { get; set; }
        public float Y { get; set; }
    }

    /// <summary>
    /// Called when a JS drag ends with the final geometry of the moved boxes and vertices. Ids the
    /// board no longer knows are skipped; relations whose vertices moved are reported one by one
    /// before the board-wide notification and snapshot.
    /// </summary>
    [JSInvokable]
    public async Task OnDragEnd(List<BoxGeometry> boxes, List<VertexGeometry> vertices)
    {
        if (_board == null) return;
        foreach (var item in boxes)
        {
            if (_boxesById.TryGetValue(item.Id, out var box))
            {
                box.X = item.X;
                box.Y = item.Y;
                box.Width = item.Width;
                box.Height = item.Height;
            }
        }
        var changedRelations = new List<Relation<TRelation>>();
        if (vertices.Count > 0 && _board.Relations != null)
        {
            // Vertex ids are looked up across all relations, so the JS list does not have to say
            // which relation a vertex belongs to.
            var geometry = vertices.ToDictionary(v => v.Id);
            foreach (var relation in _board.Relations)
            {
                if (relation.Vertices == null) continue;
                var changed = false;
                foreach (var vertex in relation.Vertices)
                {
                    if (geometry.TryGetValue(vertex.Id, out var v))
                    {
                        vertex.X = v.X;
                        vertex.Y = v.Y;
                        changed = true;
                    }
                }
                if (changed)
                {
                    changedRelations.Add(relation);
                }
            }
        }
        UpdateLayout();
        StateHasChanged();
        foreach (var relation in changedRelations)
        {
            await OnChangeVertices.InvokeAsync(relation);
        }
        await NotifyChangeAsync();
    }

    /// <summary>
    /// Adds a bend point at the clicked board coordinates, placed into the segment of the drawn
    /// path nearest to the click so the line does not cross over itself.
    /// </summary>
    [JSInvokable]
    public async Task OnVertexAdd(string relationKey, float x, float y)
    {
        if (!EditVertices || !_relationsByKey.TryGetValue(relationKey, out var relation)
            || relation.BoxIdA == null || relation.BoxIdB == null
            || !_boxesById.TryGetValue(relation.BoxIdA, out var a)
            || !_boxesById.TryGetValue(relation.BoxIdB, out var b))
        {
            return;
        }
        var ordered = (relation.Vertices ?? new()).OrderBy(v => v.Order).ToList();
        // Inserción en el segmento más cercano al clic.
        var center = new List<(float X, float Y)>{ (a.X + a.Width / 2, a.Y + a.Height / 2) };
        center.AddRange(ordered.Select(v => (v.X, v.Y)));
        center.Add((b.X + b.Width / 2, b.Y + b.Height / 2));
        var bestSegment = 0;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < center.Count - 1; i++)
        {
            var distance = SegmentDistance(x, y, center[i], center[i + 1]);
            // Strict less-than keeps the earliest segment on a tie.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestSegment = i;
            }
        }
        // Segment i ends at vertex i, so inserting at i puts the new vertex between its ends:
        // nearest segment 1 (v0 to v1) gives [v0, new, v1].
        ordered.Insert(bestSegment, new Vertex { X = x, Y = y });
        // Order is renumbered 0..n-1 so it matches list position after the insert.
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].Order = i;
        }
        relation.Vertices = ordered;
        // A vertex count change alters the signature, so the full rebuild keeps OnParametersSet
        // from treating the next render as an outside change.
        OnStructureChanged();
        _version++;
        UpdateLayout();
        StateHasChanged();
        await OnChangeVertices.InvokeAsync(relation);
        await NotifyChangeAsync();
    }

    [JSInvokable]
    public async Task OnVertexRemove(string vertexId)
    {
        if (!EditVertices || _board?.Relations == null)
        {
            return;
        }
        // Only the first relation holding that vertex id is changed; the rest of its vertices are
        // renumbered from 0 in their old Order.
        var relation = _board.Relations.FirstOrDefault(
            r => r.Vertices != null && r.Vertices.Any(v => v.Id == vertexId));
        if (relation == null) return;
        relation.Vertices = relation.Vertices!.Where(v => v.Id != vertexId)
            .OrderBy(v => v.Order).ToList();
        for (var i = 0; i < relation.Vertices.Count; i++)
        {
            relation.Vertices[i].Order = i;
        }
        OnStructureChanged();
        _version++;
        UpdateLayout();
        StateHasChanged();
        await OnChangeVertices.InvokeAsync(relation);
        await NotifyChangeAsync();
    }

    /// <summary>
    /// Distance from point p to segment ab: t is p's projection onto ab clamped to 0..1, and a
    /// zero-length segment uses a. Example: a (0,0), b (10,0), p (5,3) gives t 0.5 and distance 3;
    /// p (15,4) clamps t to 1 and gives sqrt(25+16), about 6.4.
    /// </summary>
    private static double SegmentDistance(float px, float py,
        (float X, float Y) a, (float X, float Y) b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        var t = lengthSquared == 0 ? 0 : Math.Clamp(
            ((px - a.X) * dx + (py - a.Y) * dy) / lengthSquared, 0, 1);
        var cx = a.X + t * dx - px;
        var cy = a.Y + t * dy - py;
        return Math.Sqrt(cx * cx + cy * cy);
    }

    /// <summary>
    /// Persiste el punto de enganche ancla↔caja de un extremo y avisa al host.
    /// Coordenadas normalizadas 0–1 sobre la caja.
    /// </summary>
    [JSInvokable]
    public async Task OnAnchorEnd(string relationKey, string end, float? x, float? y)
    {
        if (!_relationsByKey.TryGetValue(relationKey, out var relation))
        {
            return;
        }
        // Both coordinates are needed to set an anchor; if either is null the anchor for that end
        // is cleared.
        var anchor = x.HasValue && y.HasValue
            ? new BoxAnchor(Math.Clamp(x.Value, 0, 1), Math.Clamp(y.Value, 0, 1))
            : null;
        // Any end value other than "a" is treated as end B, both here and in the event passed to
        // the host.
        if (end == "a") relation.AnchorA = anchor; else relation.AnchorB = anchor;
        await OnChangeAnchor.InvokeAsync(new RelationAnchorChange<TRelation>
        {
            Relation = relation,
            End      = end == "a" ? "a" : "b",
            Anchor   = anchor
        });
        StateHasChanged();
        await NotifyChangeAsync();
    }

    /// <summary>
    /// Fired when a connection gesture ends between two box ids; both must exist. The host gets the
    /// proposed relation in OnConnect and can cancel it or replace it.
    /// </summary>
    [JSInvokable]
    public async Task OnConnectEnd(string fromId, string toId)
    {
        if (_board != null
            && _boxesById.ContainsKey(fromId) && _boxesById.ContainsKey(toId))
        {
            // Conectar dos cajas está permitido también entre cajas ya conectadas:
            // pueden existir varias relaciones a la vez, incluso entre el mismo par.
            var relation = new Relation<TRelation>
            {
                BoxIdA = fromId,
                BoxIdB = toId
            };
            var args = new BoardConnectEventArgs<TRelation>(relation);
            await OnConnect.InvokeAsync(args);
            if (!args.Cancel)
            {
                _board.Relations ??= new List<Relation<TRelation>>();
                // The relation from the args is added, not the local one, so a handler that swaps
                // args.Relation decides what is stored.
                _board.Relations.Add(args.Relation);
                OnStructureChanged();
                _version++;
                UpdateLayout();
                StateHasChanged();
                await NotifyChangeAsync();
            }
        }
    }

    [JSInvokable]
    public void OnSelectArea(List<string> ids, bool additive)
    {
        // Without additive the area replaces the selection; with it the boxes are added to what is
        // already selected.
        if (!additive)
        {
            _selected.Clear();
        }
        foreach (var id in ids)
        {
            if (_boxesById.ContainsKey(id) && !_hiddenIds.Contains(id))
            {
                _selected.Add(id);
            }
        }
        StateHasChanged();
    }

    [JSInvokable]
    public void OnWheelZoom(bool zoomIn)
    {
        // Each wheel notch changes the scale by 0.1 through ChangeScale, so AllowChangeScale and
        // the scale limits apply here too.
        ChangeScale(zoomIn ? 0.1F : -0.1F);
    }

    [JSInvokable]
    public void OnBoardResize(float width, float height)
    {
        _boardClientWidth = width;
        _boardClientHeight = height;
        var oldReferenceScale = _referenceScale;
        UpdateLayout();
        // Re-renders only when the reference scale moves; a resize that keeps it leaves the stored
        // sizes updated without a render.
        if (oldReferenceScale != _referenceScale)
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Toggles the search box; closing it moves keyboard focus back to the board element so
    /// shortcuts keep working.
    /// </summary>
    private async Task OnChangeStatusInputSearchBox()
    {
        statusSearch = !statusSearch;
        if (!statusSearch)
        {
            await _boardRef.FocusAsync();
        }
    }

    private void OnSearchBox(string newFilterText)
    {
        filterText = newFilterText;
        UpdateFilter();
        // No OnStructureChanged here, since filtering changes only _hiddenIds and never the boxes
        // or relations.
        _version++; // solo visual: ocultar/mostrar cajas, sin reconstruir el grafo
    }

    private void UpdateFilter()
    {
        // An empty filter clears the hidden set instead of matching every name against an empty
        // string.
        _hasFilter = !string.IsNullOrEmpty(filterText);
        if (!_hasFilter || _board == null)
        {
            _hiddenIds = new();
            return;
        }
        // Both the filter and the names are passed through ReplaceAcent so matches ignore accents;
        // ReplaceAcent also lowercases both, so case is ignored too.
        var normalized = filterText.ReplaceAcent();
        _hiddenIds = _board.Boxes
            .Where(b => !b.BOX_NAME.ReplaceAcent().Contains(normalized))
            .Select(b => b.Id)
            .ToHashSet();
    }

    /// <summary>
    /// The four menu handlers below differ only in kind, the flag checked and the callbacks sent;
    /// each passes its notification to OpenMenuAsync, which converts the click to board coordinates
    /// first.
    /// </summary>
    private Task OnBoardContextMenu(MouseEventArgs e)
    {
        if (!ShowBoardContextMenu)
        {
            return Task.CompletedTask;
        }
        return OpenMenuAsync(MenuKind.Board, e.ClientX, e.ClientY, async p =>
        {
            await OnOpenBoardContextMenu.InvokeAsync(p);
            await OnChangeBoardContextMenuStatus.InvokeAsync(true);
        });
    }

    private Task OnBoxContextMenu((string BoxId, Position Position) parameters)
    {
        if (!ShowBoxContextMenu)
        {
            return Task.CompletedTask;
        }
        return OpenMenuAsync(MenuKind.Box, parameters.Position.X, parameters.Position.Y, async p =>
        {
            await OnOpenBoxContextMenu.InvokeAsync((parameters.BoxId, p));
            await OnChangeBoxContextMenuStatus.InvokeAsync(true);
        });
    }

    private Task OnVertexContextMenu((string VertexId, Position Position) parameters)
    {
        if (!ShowVertexContextMenu)
        {
            return Task.CompletedTask;
        }
        return OpenMenuAsync(MenuKind.Vertex, parameters.Position.X, parameters.Position.Y, async p =>
        {
            await OnOpenVertexContextMenu.InvokeAsync((parameters.VertexId, p));
            await OnChangeVertexContextMenuStatus.InvokeAsync(true);
        });
    }

    private Task OnRelationContextMenu((string RelationId, string Clicked, Position Position) parameters)
    {
        if (!ShowRelationContextMenu)
        {
            return Task.CompletedTask;
        }
        return OpenMenuAsync(MenuKind.Relation, parameters.Position.X, parameters.Position.Y, async p =>
        {
            await OnOpenRelationContextMenu.InvokeAsync((parameters.RelationId, parameters.Clicked, p));
            await OnChangeRelationContextMenuStatus.InvokeAsync(true);
        });
    }

    /// <summary>
    /// Asks the controller to convert client coordinates, then ignores clicks whose view
    /// coordinates fall left of MinLeft or above MinTop. Any open menu is closed first, so its
    /// status callback reports false before the new menu's callbacks run.
    /// </summary>
    private async Task OpenMenuAsync(MenuKind kind, double clientX, double clientY, Func<Position, Task> notify)
    {
        if (_controller == null)
        {
            return;
        }
        var point = await _controller.InvokeAsync<BoardPoint>("pointToBoard", clientX, clientY);
        if (point.ViewX < MinLeft || point.ViewY < MinTop)
        {
            return;
        }
        CloseMenu();
        _menu = kind;
        _menuX = point.X;
        _menuY = point.Y;
        // Makes the next OnAfterRenderAsync ask the controller to fit the menu once it is on
        // screen.
        _fitMenuPending = true;
        await notify(new Position { X = (float)point.X, Y = (float)point.Y });
        StateHasChanged();
    }

    /// <summary>
    /// Does nothing when no menu is open; otherwise resets the kind and tells the host that menu's
    /// status is now false.
    /// </summary>
    private void CloseMenu()
    {
        var kind = _menu;
        if (kind == MenuKind.None)
        {
            return;
        }
        _menu = MenuKind.None;
        var callback = kind switch
        {
            MenuKind.Board => OnChangeBoardContextMenuStatus,
            MenuKind.Box => OnChangeBoxContextMenuStatus,
            MenuKind.Vertex => OnChangeVertexContextMenuStatus,
            _ => OnChangeRelationContextMenuStatus
        };
        // Sent through InvokeAsync without awaiting so CloseMenu can stay synchronous inside other
        // handlers.
        _ = InvokeAsync(() => callback.InvokeAsync(false));
    }

    /// <summary>
    /// With additive the box toggles in or out of the selection. Without it, clicking a box that is
    /// already selected keeps the whole current selection; clicking any other box makes it the only
    /// one selected.
    /// </summary>
    private void SelectBox((string Id, bool Additive) parameters)
    {
        var (id, additive) = parameters;
        if (!_boxesById.ContainsKey(id))
        {
            return;
        }
        if (additive)
        {
            if (!_selected.Remove(id))
            {
                _selected.Add(id);
            }
        }
        else
        {
            if (!_selected.Contains(id))
            {
                _selected.Clear();
                _selected.Add(id);
            }
        }
    }

    private void ClearBoxSelected()
    {
        _selected.Clear();
    }

    /// <summary>
    /// Quita del conjunto interno de seleccionados los ids indicados. Se invoca
    /// desde el host al borrar cajas por su cuenta.
    /// </summary>
    public void RemoveItemSelected(List<string>? boxesId)
    {
        if (boxesId is null)
        {
            return;
        }
        foreach (var id in boxesId)
        {
            _selected.Remove(id);
        }
    }

    /// <summary>
    /// Keys are lowercased before matching, so "A" and "a" both work with ctrl, and the component
    /// re-renders after every key whether or not it was handled.
    /// </summary>
    [JSInvokable]
    public async Task OnBoardKey(string key, bool ctrl, bool shift)
    {
        key = key.ToLowerInvariant();
        await HandleKeyAsync(key, ctrl, shift);
        StateHasChanged();
    }

    private async Task HandleKeyAsync(string key, bool ctrl, bool shift)
    {
        if (ctrl && key == "a")
        {
            // Selects every indexed box, including those hidden by the search filter.
            foreach (var id in _boxesById.Keys) _selected.Add(id);
        }
        else if (ctrl && key == "f" && ShowSearch)
        {
            // foco siempre en el buscador, también reabriendo desde cerrado
            statusSearch = true;
            StateHasChanged();
            // Yield lets the render that shows the search box run first, so _search refers to a
            // rendered component before it is focused.
            await Task.Yield();
            if (_search != null)
            {
                await _search.FocusAsync();
            }
        }
        else if ((ctrl && key == "y") || (ctrl && shift && key == "z"))
        {
            await RedoAsync();
        }
        else if (ctrl && key == "z")
        {
            await UndoAsync();
        }
        else if (key == "escape")
        {
            ClearBoxSelected();
            CloseMenu();
        }
        else if (key == "delete")
        {
            // A bound OnKeyDownDelete replaces the built-in delete completely.
            if (OnKeyDownDelete.HasDelegate)
            {
                await OnKeyDownDelete.InvokeAsync();
            }
            else
            {
                await DeleteSelectionAsync();
            }
        }
        else if (ctrl && AllowClipboard && key == "c")
        {
            CopySelection();
        }
        else if (ctrl && AllowClipboard && key == "v")
        {
            await PasteAsync();
        }
        else if (ctrl && AllowClipboard && key == "d")
        {
            await DuplicateSelectionAsync();
        }
        else if (key.StartsWith("arrow"))
        {
            // Five units per press, twenty with shift; any other key starting with "arrow" falls
            // to the last arm and moves down.
            var step = shift ? 20 : 5;
            var (dx, dy) = key switch
            {
                "arrowleft" => (-step, 0),
                "arrowright" => (step, 0),
                "arrowup" => (0, -step),
                _ => (0, step)
            };
            await MoveSelectionAsync(dx, dy);
        }
    }

    /// <summary>
    /// Moves the selected boxes within MinLeft..MaxRight and MinTop..MaxBottom; the Math.Max keeps
    /// the upper bound at or above the lower one for boxes wider than the range. Example: MinLeft
    /// 10, MaxRight 300, Width 100, X 195 and dx 20 clamp to 200.
    /// </summary>
    private async Task MoveSelectionAsync(float dx, float dy)
    {
        if (_selected.Count == 0 || _board == null)
        {
            return;
        }
        foreach (var id in _selected)
        {
            if (_boxesById.TryGetValue(id, out var box))
            {
                box.X = Math.Clamp(box.X + dx, MinLeft, Math.Max(MinLeft, MaxRight - box.Width));
                box.Y = Math.Clamp(box.Y + dy, MinTop, Math.Max(MinTop, MaxBottom - box.Height));
            }
        }
        if (_board.Relations != null)
        {
            foreach (var relation in _board.Relations)
            {
                // Vertices move only when both ends of the relation are selected, so a line's
                // bends stay where they are when just one of its boxes moves.
                if (relation.Vertices != null && _selected.Contains(relation.BoxIdA!)
                    && _selected.Contains(relation.BoxIdB!))
                {
                    foreach (var vertex in relation.Vertices)
                    {
                        vertex.X = Math.Max(vertex.X + dx, MinLeft);
                        vertex.Y = Math.Max(vertex.Y + dy, MinTop);
                    }
                }
            }
        }
        UpdateLayout();
        await NotifyChangeAsync();
    }

    private void OnZoom(bool increment)
    {
        ChangeScale(increment ? 0.1F : -0.1F);
    }

    private void ChangeScale(float delta)
    {
        if (!AllowChangeScale || _board == null)
        {
            return;
        }
        // Rounding to two decimals stops 0.1 steps from drifting. The limits are exclusive, so 0.2
        // and 3.0 are rejected, and steps from 1.0 reach 0.3 to 2.9.
        var newScale = (float)Math.Round(_board.Scale + delta, 2);
        if (newScale > 0.2F && newScale < 3)
        {
            _board.Scale = newScale;
            _version++;
            UpdateLayout();
            StateHasChanged();
            // The host hears about the new scale after the re-render is queued; the call is not
            // awaited.
            _ = InvokeAsync(() => OnChangeScale.InvokeAsync(newScale));
        }
    }

    private void ChangeZoomStatus(bool newStatus)
    {
        ZoomStatus = newStatus;
        _ = InvokeAsync(() => OnChangeZoomStatus.InvokeAsync(newStatus));
    }

    /// <summary>
    /// Public entry for the host to finish a position change made outside the JS drag path: the
    /// layout is recomputed and the change is snapshotted and reported.
    /// </summary>
    public void EndMoveBoxPosition()
    {
        UpdateLayout();
        _ = InvokeAsync(NotifyChangeAsync);
    }

    private async Task NotifyChangeAsync()
    {
        // Snapshot ANTES de notificar al host, que puede reconstruir el grafo
        // de forma síncrona dentro del handler.
        AddToHistory();
        if (_board != null)
        {
            await OnChangeBoard.InvokeAsync(_board);
        }
    }

    /// <summary>
    /// A snapshot keeps references to every box, relation and vertex together with copies of their
    /// geometry and anchors, so a restore can put back both which objects are on the board and
    /// where they were.
    /// </summary>
    private void AddToHistory()
    {
        if (_board == null || LongMemory <= 0)
        {
            return;
        }
        var snapshot = new HistoryEntry(
            _board.Boxes.Select(b => new BoxState(b, b.X, b.Y, b.Width, b.Height)).ToArray(),
            (_board.Relations ?? new List<Relation<TRelation>>()).Select(r => new RelationState(
                r,
                (r.Vertices ?? new()).Select(v => new VertexState(v, v.X, v.Y)).ToArray(),
                Copy(r.AnchorA),
                Copy(r.AnchorB))).ToArray());
        // Taking a new snapshot after one or more undos drops the redo tail first.
        if (_historyIndex < _history.Count - 1)
        {
            _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
        }
        _history.Add(snapshot);
        // Keeps at most LongMemory entries by dropping the oldest: with LongMemory 10, an eleventh
        // snapshot removes entry 0 and the index ends at 9.
        if (_history.Count > LongMemory)
        {
            _history.RemoveAt(0);
        }
        _historyIndex = _history.Count - 1;
    }

    private static BoxAnchor? Copy(BoxAnchor? anchor) =>
        anchor == null ? null : new BoxAnchor(anchor.X, anchor.Y);

    public Task UndoAsync()
    {
        // Entry 0 is the state the history started from, so undo stops there.
        if (_historyIndex <= 0)
        {
            return Task.CompletedTask;
        }
        return RestoreAsync(_historyIndex - 1);
    }

    public Task RedoAsync()
    {
        if (_historyIndex >= _history.Count - 1)
        {
            return Task.CompletedTask;
        }
        return RestoreAsync(_historyIndex + 1);
    }

    /// <summary>
    /// Rebuilds Boxes and Relations from the snapshot's references and writes back their saved
    /// geometry, vertex lists and anchors; other box and relation properties are not saved, so they
    /// are not rolled back. The selection is cleared because it may name boxes the restored state
    /// lacks.
    /// </summary>
    private async Task RestoreAsync(int index)
    {
        if (_board == null)
        {
            return;
        }
        CloseMenu();
        _historyIndex = index;
        var entry = _history[index];
        _board.Boxes.Clear();
        foreach (var box in entry.Boxes)
        {
            box.Box.X = box.X;
            box.Box.Y = box.Y;
            box.Box.Width = box.Width;
            box.Box.Height = box.Height;
            _board.Boxes.Add(box.Box);
        }
        _board.Relations ??= new List<Relation<TRelation>>();
        _board.Relations.Clear();
        foreach (var relation in entry.Relations)
        {
            relation.Relation.Vertices = relation.Vertices.Select(v =>
            {
                v.Vertex.X = v.X;
                v.Vertex.Y = v.Y;
                return v.Vertex;
            }).ToList();
            // Anchors are copied again so later edits to the live anchor do not change the stored
            // snapshot.
            relation.Relation.AnchorA = Copy(relation.AnchorA);
            relation.Relation.AnchorB = Copy(relation.AnchorB);
            _board.Relations.Add(relation.Relation);
        }
        _selected.Clear();
        OnStructureChanged();
        _version++;
        UpdateLayout();
        StateHasChanged();
        foreach (var relation in _board.Relations.ToList())
        {
            await OnChangeVertices.InvokeAsync(relation);
        }
        // OnChangeBoard is raised directly instead of through NotifyChangeAsync, because a new
        // snapshot there would cut off the redo tail.
        await OnChangeBoard.InvokeAsync(_board);
    }

    /// <summary>Reinicia el historial; el siguiente cambio parte del estado actual.</summary>
    public void ClearHistory()
    {
        // With the index back at -1 the next AddToHistory becomes entry 0, the new undo floor.
        _history.Clear();
        _historyIndex = -1;
    }

    /// <summary>Estado del historial, para activar o desactivar los botones UI.</summary>
    public BoardHistoryInfo GetHistoryInfo() => new()
    {
        CanUndo = _historyIndex > 0,
        CanRedo = _historyIndex < _history.Count - 1,
        CurrentIndex = _historyIndex,
        TotalStates = _history.Count
    };

    /// <summary>
    /// Renders the board to an image in the JS controller and returns its result. Any format other
    /// than Svg is exported as png, and the file name gets the extension unless it already ends
    /// with it: "plan" becomes "plan.png", "Plan.PNG" stays as it is. Calling before the first
    /// render throws.
    /// </summary>
    public async Task<string> ExportAsync(BoardExportFormat format, BoardExportOptions? options = null)
    {
        if (_controller == null || _board == null)
        {
            throw new InvalidOperationException("El tablero aún no está listo.");
        }
        options ??= new BoardExportOptions();
        var ext = format == BoardExportFormat.Svg ? "svg" : "png";
        var name = string.IsNullOrWhiteSpace(options.FileName) ? "tablero" : options.FileName.Trim();
        if (!name.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase))
        {
            name += "." + ext;
        }
        try
        {
            return await _controller.InvokeAsync<string>("exportImage",
                ext, name, _board.Scale, options.PixelRatio, options.Background);
        }
        catch (JSException ex)
        {
            // Only the first line of the JS error message is kept, in an InvalidOperationException
            // that still wraps the JSException.
            throw new InvalidOperationException(ex.Message.Split('\n')[0], ex);
        }
    }

    /// <summary>
    /// Applies BoardLayout.Arrange to the board after tightening the options to the visible bounds,
    /// then reports every relation's vertices and the board. Example: MinLeft 10, options.Left 0
    /// and MaxRight 800 give Left 10 and a MaxWidth of at most 790.
    /// </summary>
    public async Task ArrangeAsync(BoardLayoutOptions? options = null)
    {
        if (_board == null)
        {
            return;
        }
        options ??= new BoardLayoutOptions();
        // El área de trabajo es el área visible: ninguna caja puede quedar a la izquierda ni arriba de sus límites.
        var left = Math.Max(options.Left, MinLeft);
        options = options with
        {
            Left = left,
            Top = Math.Max(options.Top, MinTop),
            MaxWidth = MaxRight < float.MaxValue ? Math.Min(options.MaxWidth, MaxRight - left) : options.MaxWidth
        };
        CloseMenu();
        BoardLayout.Arrange(_board, options);
        // Los nuevos puntos de anclaje ya viajan en _board: el consumidor
        // persistirá los vértices recolocados.
        OnStructureChanged();
        // With Animate the flag stays set for 400 ms after the notifications and is then cleared
        // with a re-render.
        _arranging = options.Animate;
        _version++;
        UpdateLayout();
        StateHasChanged();
        foreach (var relation in (_board.Relations ?? new()).ToList())
        {
            await OnChangeVertices.InvokeAsync(relation);
        }
        await NotifyChangeAsync();
        if (_arranging)
        {
            await Task.Delay(400);
            _arranging = false;
            StateHasChanged();
        }
    }

    public void CopySelection()
    {
        if (_board == null || _selected.Count == 0)
        {
            return;
        }
        _clipboard = _board.Boxes.Where(b => _selected.Contains(b.Id)).ToList();
        // Resetting the count makes the first paste after a new copy land 20 units from the
        // originals again.
        _pasteCount = 0;
    }

    public async Task PasteAsync()
    {
        if (_board == null || _clipboard.Count == 0)
        {
            return;
        }
        _pasteCount++;
        // Each paste shifts further so repeated pastes do not stack: 20, 40, 60 units for the
        // first three.
        await AddCopiesAsync(_clipboard, 20 * _pasteCount);
    }

    public async Task DuplicateSelectionAsync()
    {
        if (_board == null || _selected.Count == 0)
        {
            return;
        }
        await AddCopiesAsync(_board.Boxes.Where(b => _selected.Contains(b.Id)).ToList(), 20);
    }

    /// <summary>
    /// Relations touching any selected box are removed with the boxes. The host gets the board
    /// change and snapshot first, then the removed boxes and relations in OnBoxesRemoved.
    /// </summary>
    public async Task DeleteSelectionAsync()
    {
        if (_board == null || _selected.Count == 0)
        {
            return;
        }
        var boxes = _board.Boxes.Where(b => _selected.Contains(b.Id)).ToList();
        var relations = (_board.Relations ?? new List<Relation<TRelation>>())
            .Where(r => _selected.Contains(r.BoxIdA!) || _selected.Contains(r.BoxIdB!)).ToList();
        _board.Boxes.RemoveAll(b => _selected.Contains(b.Id));
        _board.Relations?.RemoveAll(r => relations.Contains(r));
        _selected.Clear();
        CloseMenu();
        OnStructureChanged();
        _version++;
        UpdateLayout();
        StateHasChanged();
        await NotifyChangeAsync();
        await OnBoxesRemoved.InvokeAsync(new BoardRemovedEventArgs<TBox, TRelation>(boxes, relations));
    }

    /// <summary>
    /// Copies the given boxes with an offset, copying relations only when both ends are among the
    /// copies, then selects the new boxes. Sources must still be on the board or in the clipboard;
    /// map links each source id to its copy's id so relations can be rewired.
    /// </summary>
    private async Task AddCopiesAsync(List<Box<TBox>> sources, float offset)
    {
        var map = new Dictionary<string, string>();
        var copies = new List<Box<TBox>>();
        foreach (var source in sources.Where(b => _boxesById.ContainsKey(b.Id) || _clipboard.Contains(b)))
        {
            var copy = new Box<TBox>
            {
                X = source.X + offset,
                Y = source.Y + offset,
                Width = source.Width,
                Height = source.Height,
                BOX_NAME = source.BOX_NAME,
                Color = source.Color,
                ShowGuides = source.ShowGuides,
                Content = Clone(source.Content, CloneBox)
            };
            map[source.Id] = copy.Id;
            copies.Add(copy);
        }
        // Nothing to copy means no relations, history entry or events.
        if (copies.Count == 0)
        {
            return;
        }
        _board!.Relations ??= new List<Relation<TRelation>>();
        // The loop runs over a copy of the list because new relations are added to Relations
        // inside it.
        foreach (var relation in _board.Relations.ToList())
        {
            if (relation.BoxIdA != null && relation.BoxIdB != null
                && map.TryGetValue(relation.BoxIdA, out var newA)
                && map.TryGetValue(relation.BoxIdB, out var newB))
            {
                _board.Relations.Add(new Relation<TRelation>
                {
                    BoxIdA = newA,
                    BoxIdB = newB,
                    Vertices = (relation.Vertices ?? new()).Select(v => new Vertex
                    {
                        X = v.X + offset,
                        Y = v.Y + offset,
                        Order = v.Order
                    }).ToList(),
                    AnchorA = Copy(relation.AnchorA),
                    AnchorB = Copy(relation.AnchorB),
                    Arrow = relation.Arrow,
                    Label = relation.Label,
                    Content = Clone(relation.Content, CloneRelation)
                });
            }
        }
        _board.Boxes.AddRange(copies);
        _selected.Clear();
        foreach (var copy in copies)
        {
            _selected.Add(copy.Id);
        }
        CloseMenu();
        OnStructureChanged();
        _version++;
        UpdateLayout();
        StateHasChanged();
        await NotifyChangeAsync();
        await OnBoxesAdded.InvokeAsync(copies.AsReadOnly());
    }

    /// <summary>
    /// A supplied clone function always wins; without one, null, strings and value types are
    /// returned unchanged, and other objects are copied by a JSON round trip of their runtime type.
    /// If that round trip throws, the original reference is returned and the copy shares it.
    /// </summary>
    private static T Clone<T>(T value, Func<T, T>? clone)
    {
        if (clone != null)
        {
            return clone(value);
        }
        if (value == null || value is string || value.GetType().IsValueType)
        {
            return value;
        }
        try
        {
            return (T)JsonSerializer.Deserialize(JsonSerializer.Serialize(value, value.GetType()), value.GetType())!;
        }
        catch
        {
            return value;
        }
    }

    public float GetSVGWidth() => _svgWidth;

    /// <summary>
    /// The JS controller is released before the module that created it; disconnect and JS errors
    /// are swallowed so disposal goes on when the JS side has already gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_controller != null)
            {
                await _controller.InvokeVoidAsync("dispose");
                await _controller.DisposeAsync();
            }
            if (_module != null)
            {
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException)
        {
        }
        // The .NET reference is disposed after the JS calls, since the controller may still hold
        // it until "dispose" runs.
        _dotNetRef?.Dispose();
        _history.Clear();
    }

    /// <summary>
    /// Snapshot records pair each live object with the values to write back into it during a
    /// restore.
    /// </summary>
    private sealed record BoxState(Box<TBox> Box, float X, float Y, float Width, float Height);
    private sealed record VertexState(Vertex Vertex, float X, float Y);
    private sealed record RelationState(Relation<TRelation> Relation, VertexState[] Vertices,
        BoxAnchor? AnchorA, BoxAnchor? AnchorB);
    private sealed record HistoryEntry(BoxState[] Boxes, RelationState[] Relations);

    /// <summary>
    /// Result of the controller's "pointToBoard": X and Y become the menu position, while ViewX and
    /// ViewY are checked against MinLeft and MinTop in OpenMenuAsync.
    /// </summary>
    private sealed class BoardPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double ViewX { get; set; }
        public double ViewY { get; set; }
    }
}
