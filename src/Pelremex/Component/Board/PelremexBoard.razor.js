// Script module of PelremexBoard: the gestures, keys and wheel of one board, its context menu
// placement, the overview map frame and the image export. Positions in board units are model
// coordinates; on screen a unit is data-scale pixels.

const MOVE_THRESHOLD = 3;
const SNAP_DISTANCE = 5;
const BOARD_KEYS = ['arrowleft', 'arrowright', 'arrowup', 'arrowdown', 'delete', 'escape'];
const CTRL_KEYS = ['a', 'f', 'z', 'y', 'c', 'v', 'd'];

export function create(content, board, canvas, dotNet) {
    const call = (method, ...args) => dotNet.invokeMethodAsync(method, ...args);
    const data = name => board.dataset[name];
    const number = name => parseFloat(board.dataset[name]) || 0;
    const scale = () => number('scale') || 1;
    const clamp = (value, low, high) => Math.min(Math.max(value, low), high);
    const snapToGrid = value => {
        const grid = number('snapGrid');
        return grid > 0 ? Math.round(value / grid) * grid : value;
    };
    const toBoard = (clientX, clientY) => {
        const rect = canvas.getBoundingClientRect();
        return { x: (clientX - rect.left) / scale(), y: (clientY - rect.top) / scale() };
    };
    const geometry = box => ({
        id: box.dataset.box,
        x: parseFloat(box.dataset.x),
        y: parseFloat(box.dataset.y),
        width: parseFloat(box.dataset.w),
        height: parseFloat(box.dataset.h)
    });
    const boxElement = id => canvas.querySelector(`.p-box[data-box="${CSS.escape(id)}"]`);
    const place = (element, g, s) => {
        element.style.left = g.x * s + 'px';
        element.style.top = g.y * s + 'px';
        if (g.width !== undefined) {
            element.style.width = g.width * s + 'px';
            element.style.height = g.height * s + 'px';
        }
    };
    const setLine = (line, x1, y1, x2, y2) => {
        line.setAttribute('x1', x1);
        line.setAttribute('y1', y1);
        line.setAttribute('x2', x2);
        line.setAttribute('y2', y2);
    };
    const show = (element, visible) => { if (element) element.style.display = visible ? 'inline' : ''; };
    const top = selector => canvas.querySelector('.p-board-svg-top ' + selector);
    const hidePorts = () => canvas.querySelectorAll('.p-board-svg-top .p-port').forEach(p => show(p, false));
    const isTyping = target => target.closest('input, textarea, select, [contenteditable=""], [contenteditable="true"]');

    let gesture = null;
    let suppressClick = false;
    let portBox = null;
    let minimap = null;

    // Keys ---------------------------------------------------------------------------------------
    function onKeyDown(e) {
        if (isTyping(e.target)) return;
        const key = e.key.toLowerCase();
        const ctrl = e.ctrlKey || e.metaKey;
        if (!(ctrl && CTRL_KEYS.includes(key)) && !BOARD_KEYS.includes(key)) return;
        e.preventDefault();
        call('OnBoardKey', e.key, ctrl, e.shiftKey);
    }

    function onWheel(e) {
        if (!e.ctrlKey || data('enableZoom') !== 'true') return;
        e.preventDefault();
        call('OnWheelZoom', e.deltaY < 0);
    }

    // Gestures -----------------------------------------------------------------------------------
    function onMouseDown(e) {
        suppressClick = false;
        if (e.button !== 0 || gesture) return;
        const target = e.target;
        if (target.closest('.p-board-context-menu') || isTyping(target)) return;
        const start = { clientX: e.clientX, clientY: e.clientY, scale: scale(), moved: false };
        const handle = target.closest('.p-b-s-ex[data-handle]');
        const port = target.closest('.p-port');
        const anchor = target.closest('circle.p-anchor');
        const vertex = target.closest('circle.p-vertex');
        const box = target.closest('.p-box');
        if (port && portBox) {
            gesture = startConnect(start, port);
        } else if (anchor) {
            gesture = startAnchor(start, anchor);
        } else if (vertex && data('editVertices') === 'true') {
            gesture = startVertex(start, vertex);
        } else if (handle && box) {
            gesture = startResize(start, box, parseInt(handle.dataset.handle, 10));
        } else if (box) {
            if (target.closest('button, a')) return;
            gesture = startDrag(start, box);
        } else if (!target.closest('.p-line-hit, .p-vertex, .p-relation-label') && !onScrollBar(e)) {
            gesture = data('drag') === 'select' ? startSelect(start, e) : startPan(start);
        }
        if (gesture) {
            if (!port) hidePorts();
            window.addEventListener('mousemove', onMouseMove);
            window.addEventListener('mouseup', onMouseUp);
        }
    }

    function onScrollBar(e) {
        const rect = board.getBoundingClientRect();
        return e.clientX - rect.left >= board.clientLeft + board.clientWidth
            || e.clientY - rect.top >= board.clientTop + board.clientHeight;
    }

    function onMouseMove(e) {
        const dxPx = e.clientX - gesture.start.clientX;
        const dyPx = e.clientY - gesture.start.clientY;
        if (!gesture.start.moved && Math.hypot(dxPx, dyPx) < MOVE_THRESHOLD) return;
        gesture.start.moved = true;
        e.preventDefault();
        gesture.move(dxPx / gesture.start.scale, dyPx / gesture.start.scale, e);
    }

    function onMouseUp(e) {
        window.removeEventListener('mousemove', onMouseMove);
        window.removeEventListener('mouseup', onMouseUp);
        const ended = gesture;
        gesture = null;
        if (ended.start.moved) {
            suppressClick = true;
            ended.end(e);
        }
    }

    function onClickCapture(e) {
        // The click that ends a pan, a selection or a drag must not clear the selection.
        if (suppressClick) {
            suppressClick = false;
            e.stopPropagation();
        }
    }

    // Moves one box, or every selected box when the pressed one is selected.
    function startDrag(start, box) {
        const boxes = box.classList.contains('p-box-selected')
            ? [...canvas.querySelectorAll('.p-box.p-box-selected')]
            : [box];
        const moving = boxes.map(element => ({ element, from: geometry(element) }));
        const ids = new Set(moving.map(m => m.from.id));
        const primary = moving.find(m => m.element === box).from;
        const others = [...canvas.querySelectorAll('.p-box')].filter(b => !ids.has(b.dataset.box)).map(geometry);
        const vertices = [...canvas.querySelectorAll('.p-board-svg g.p-relation')]
            .filter(g => ids.has(g.dataset.a) && ids.has(g.dataset.b))
            .flatMap(g => [...g.querySelectorAll('circle.p-vertex')])
            .map(v => ({ id: v.dataset.vertex, x: parseFloat(v.dataset.x), y: parseFloat(v.dataset.y) }));
        const guideX = top('.p-snap-guide[data-snap="x"]');
        const guideY = top('.p-snap-guide[data-snap="y"]');
        let result = [];
        let delta = { x: 0, y: 0 };
        return {
            start,
            move(dx, dy) {
                dx = snapToGrid(primary.x + dx) - primary.x;
                dy = snapToGrid(primary.y + dy) - primary.y;
                if (data('snapBoxes') === 'true') {
                    const s = start.scale;
                    const height = canvas.offsetHeight;
                    const width = canvas.offsetWidth;
                    const snapX = snapOffset(primary.x + dx, primary.width, others.map(o => [o.x, o.width]));
                    const snapY = snapOffset(primary.y + dy, primary.height, others.map(o => [o.y, o.height]));
                    if (snapX) {
                        dx += snapX.offset;
                        setLine(guideX, snapX.line * s, 0, snapX.line * s, height);
                    }
                    if (snapY) {
                        dy += snapY.offset;
                        setLine(guideY, 0, snapY.line * s, width, snapY.line * s);
                    }
                    show(guideX, !!snapX);
                    show(guideY, !!snapY);
                }
                delta = { x: dx, y: dy };
                result = moving.map(({ element, from }) => {
                    const g = {
                        ...from,
                        x: clamp(from.x + dx, number('minLeft'), Math.max(number('minLeft'), number('maxRight') - from.width)),
                        y: clamp(from.y + dy, number('minTop'), Math.max(number('minTop'), number('maxBottom') - from.height))
                    };
                    place(element, { x: g.x, y: g.y }, start.scale);
                    return g;
                });
            },
            end() {
                show(guideX, false);
                show(guideY, false);
                call('OnDragEnd', result, vertices.map(v => ({
                    id: v.id,
                    x: Math.max(v.x + delta.x, number('minLeft')),
                    y: Math.max(v.y + delta.y, number('minTop'))
                })));
            }
        };
    }

    // The smallest shift, within SNAP_DISTANCE, that lines up the start, middle or end of the
    // span [position, position + size] with those of another box.
    function snapOffset(position, size, spans) {
        let best = null;
        for (const [otherPosition, otherSize] of spans) {
            for (const line of [otherPosition, otherPosition + otherSize / 2, otherPosition + otherSize]) {
                for (const own of [position, position + size / 2, position + size]) {
                    const offset = line - own;
                    if (Math.abs(offset) <= SNAP_DISTANCE && (!best || Math.abs(offset) < Math.abs(best.offset))) {
                        best = { offset, line };
                    }
                }
            }
        }
        return best;
    }

    // Handles 1–8 run clockwise from the top-left corner.
    function startResize(start, box, handle) {
        const from = geometry(box);
        const left = [1, 7, 8].includes(handle);
        const right = [3, 4, 5].includes(handle);
        const up = [1, 2, 3].includes(handle);
        const down = [5, 6, 7].includes(handle);
        let result = from;
        return {
            start,
            move(dx, dy) {
                const minWidth = number('minWidth');
                const minHeight = number('minHeight');
                let l = from.x, t = from.y, r = from.x + from.width, b = from.y + from.height;
                if (left) l = clamp(snapToGrid(l + dx), number('minLeft'), r - minWidth);
                if (right) r = Math.max(Math.min(snapToGrid(r + dx), number('maxRight')), l + minWidth);
                if (up) t = clamp(snapToGrid(t + dy), number('minTop'), b - minHeight);
                if (down) b = Math.max(Math.min(snapToGrid(b + dy), number('maxBottom')), t + minHeight);
                result = { id: from.id, x: l, y: t, width: r - l, height: b - t };
                place(box, result, start.scale);
            },
            end() {
                call('OnDragEnd', [result], []);
            }
        };
    }

    function startVertex(start, vertex) {
        const from = { x: parseFloat(vertex.dataset.x), y: parseFloat(vertex.dataset.y) };
        let result = from;
        return {
            start,
            move(dx, dy) {
                result = { x: Math.max(from.x + dx, number('minLeft')), y: Math.max(from.y + dy, number('minTop')) };
                vertex.setAttribute('cx', result.x * start.scale);
                vertex.setAttribute('cy', result.y * start.scale);
            },
            end() {
                call('OnDragEnd', [], [{ id: vertex.dataset.vertex, x: result.x, y: result.y }]);
            }
        };
    }

    // Drags an end handle of a line: dropped on its box it fixes the end there, elsewhere it
    // frees it.
    function startAnchor(start, anchor) {
        const cx = anchor.getAttribute('cx');
        const cy = anchor.getAttribute('cy');
        const key = anchor.closest('g.p-anchors').dataset.relation;
        return {
            start,
            move(dx, dy, e) {
                const p = toBoard(e.clientX, e.clientY);
                anchor.setAttribute('cx', p.x * start.scale);
                anchor.setAttribute('cy', p.y * start.scale);
            },
            end(e) {
                // The component draws the handle where the model puts it.
                anchor.setAttribute('cx', cx);
                anchor.setAttribute('cy', cy);
                const box = boxElement(anchor.dataset.box);
                const g = box && geometry(box);
                const p = toBoard(e.clientX, e.clientY);
                const inside = g && p.x >= g.x && p.x <= g.x + g.width && p.y >= g.y && p.y <= g.y + g.height;
                call('OnAnchorEnd', key, anchor.dataset.anchor,
                    inside ? (p.x - g.x) / g.width : null, inside ? (p.y - g.y) / g.height : null);
            }
        };
    }

    // Ports: the four side midpoints of the box under the pointer. A selected box shows none: its
    // side handles lie at those points.
    function onHover(e) {
        if (gesture || data('connect') !== 'true') return;
        if (e.target.closest('.p-port') && !boxElement(portBox)?.classList.contains('p-box-selected')) return;
        const box = e.target.closest('.p-box:not(.p-box-selected)');
        portBox = box ? box.dataset.box : null;
        if (!box) {
            hidePorts();
            return;
        }
        const g = geometry(box);
        const s = scale();
        const points = {
            top: [g.x + g.width / 2, g.y],
            right: [g.x + g.width, g.y + g.height / 2],
            bottom: [g.x + g.width / 2, g.y + g.height],
            left: [g.x, g.y + g.height / 2]
        };
        canvas.querySelectorAll('.p-board-svg-top .p-port').forEach(p => {
            const [x, y] = points[p.dataset.port];
            p.setAttribute('cx', x * s);
            p.setAttribute('cy', y * s);
            show(p, true);
        });
    }

    function startConnect(start, port) {
        const from = portBox;
        const x = port.getAttribute('cx');
        const y = port.getAttribute('cy');
        const preview = top('.p-connect-preview');
        return {
            start,
            move(dx, dy, e) {
                hidePorts();
                const p = toBoard(e.clientX, e.clientY);
                setLine(preview, x, y, p.x * start.scale, p.y * start.scale);
                show(preview, true);
            },
            end(e) {
                show(preview, false);
                portBox = null;
                const target = document.elementFromPoint(e.clientX, e.clientY)?.closest('.p-box');
                if (target && canvas.contains(target)) {
                    call('OnConnectEnd', from, target.dataset.box);
                }
            }
        };
    }

    function startPan(start) {
        const left = board.scrollLeft;
        const topScroll = board.scrollTop;
        return {
            start,
            move(dx, dy) {
                board.scrollLeft = left - dx * start.scale;
                board.scrollTop = topScroll - dy * start.scale;
            },
            end() { }
        };
    }

    function startSelect(start, e) {
        const rect = canvas.querySelector('.p-selection-rect');
        const from = toBoard(e.clientX, e.clientY);
        let area = null;
        return {
            start,
            move(dx, dy, event) {
                const to = toBoard(event.clientX, event.clientY);
                area = {
                    x: Math.min(from.x, to.x),
                    y: Math.min(from.y, to.y),
                    width: Math.abs(to.x - from.x),
                    height: Math.abs(to.y - from.y)
                };
                if (rect) {
                    place(rect, area, start.scale);
                    rect.style.display = 'block';
                }
            },
            end(event) {
                if (rect) rect.style.display = '';
                const ids = [...canvas.querySelectorAll('.p-box')].map(geometry)
                    .filter(g => g.x >= area.x && g.y >= area.y
                        && g.x + g.width <= area.x + area.width && g.y + g.height <= area.y + area.height)
                    .map(g => g.id);
                call('OnSelectArea', ids, event.ctrlKey || event.metaKey || event.shiftKey);
            }
        };
    }

    // Bends: a double-click on a line adds one there, on a bend removes it.
    function onDoubleClick(e) {
        if (data('editVertices') !== 'true') return;
        const vertex = e.target.closest('circle.p-vertex');
        const hit = e.target.closest('.p-line-hit');
        if (vertex) {
            call('OnVertexRemove', vertex.dataset.vertex);
        } else if (hit) {
            const p = toBoard(e.clientX, e.clientY);
            call('OnVertexAdd', hit.closest('g.p-relation').dataset.relation, p.x, p.y);
        }
    }

    // Overview map -------------------------------------------------------------------------------
    function updateMinimap() {
        if (!minimap) return;
        const ratio = minimap.referenceScale / scale();
        const style = minimap.area.style;
        style.left = board.scrollLeft * ratio + 'px';
        style.top = board.scrollTop * ratio + 'px';
        style.width = board.clientWidth * ratio + 'px';
        style.height = board.clientHeight * ratio + 'px';
    }

    function onMinimapDown(e) {
        if (!minimap || e.button !== 0 || e.target !== minimap.area) return;
        e.preventDefault();
        const ratio = minimap.referenceScale / scale();
        const start = { x: e.clientX, y: e.clientY, left: board.scrollLeft, top: board.scrollTop };
        const move = event => {
            board.scrollLeft = start.left + (event.clientX - start.x) / ratio;
            board.scrollTop = start.top + (event.clientY - start.y) / ratio;
        };
        const up = () => {
            window.removeEventListener('mousemove', move);
            window.removeEventListener('mouseup', up);
        };
        window.addEventListener('mousemove', move);
        window.addEventListener('mouseup', up);
    }

    // Listeners ----------------------------------------------------------------------------------
    const resizeObserver = new ResizeObserver(() => {
        call('OnBoardResize', board.clientWidth, board.clientHeight);
        updateMinimap();
    });
    resizeObserver.observe(board);
    const listeners = [
        [board, 'keydown', onKeyDown],
        [board, 'wheel', onWheel, { passive: false }],
        [board, 'mousedown', onMouseDown],
        [board, 'mousemove', onHover],
        [board, 'click', onClickCapture, true],
        [board, 'dblclick', onDoubleClick],
        [board, 'scroll', updateMinimap],
        [content, 'mousedown', onMinimapDown],
        // Only while a gesture is under way.
        [window, 'mousemove', onMouseMove],
        [window, 'mouseup', onMouseUp]
    ];
    listeners.slice(0, -2).forEach(([target, type, listener, options]) => target.addEventListener(type, listener, options));

    return {
        pointToBoard(clientX, clientY) {
            const rect = board.getBoundingClientRect();
            const viewX = clientX - rect.left;
            const viewY = clientY - rect.top;
            return { x: viewX + board.scrollLeft, y: viewY + board.scrollTop, viewX, viewY };
        },

        fitMenu(menu) {
            if (!menu) return;
            const right = board.scrollLeft + board.clientWidth;
            const bottom = board.scrollTop + board.clientHeight;
            const left = parseFloat(menu.style.left) || 0;
            const topPosition = parseFloat(menu.style.top) || 0;
            if (left + menu.offsetWidth > right) {
                menu.style.left = Math.max(board.scrollLeft, right - menu.offsetWidth) + 'px';
            }
            if (topPosition + menu.offsetHeight > bottom) {
                menu.style.top = Math.max(board.scrollTop, bottom - menu.offsetHeight) + 'px';
            }
            menu.style.visibility = 'visible';
        },

        setMinimap(area, referenceScale) {
            minimap = area ? { area, referenceScale } : null;
            updateMinimap();
        },

        exportImage(ext, name, exportScale, pixelRatio, background) {
            return exportImage(board, canvas, ext, name, pixelRatio, background);
        },

        dispose() {
            resizeObserver.disconnect();
            listeners.forEach(([target, type, listener, options]) => target.removeEventListener(type, listener, options));
            gesture = null;
            minimap = null;
        }
    };
}

// Image export -------------------------------------------------------------------------------------

const escapeXml = text => String(text).replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' })[c]);
const attributes = values => Object.entries(values)
    .filter(([, value]) => value !== null && value !== undefined && value !== '')
    .map(([key, value]) => ` ${key}="${escapeXml(value)}"`).join('');
const opacity = style => style.opacity === '1' ? null : style.opacity;

// The canvas as it is drawn, at the board's scale: boxes with their colours and text, the relation
// lines with their arrow heads, and the labels.
function buildSvg(board, canvas, background) {
    const width = canvas.offsetWidth;
    const height = canvas.offsetHeight;
    const parts = [];
    if (background) {
        parts.push(`<rect${attributes({ width, height, fill: getComputedStyle(board).backgroundColor })}/>`);
    }
    const marker = canvas.querySelector('.p-board-svg marker');
    if (marker) {
        const arrow = marker.querySelector('path');
        parts.push(`<defs><marker${attributes(Object.fromEntries([...marker.attributes].map(a => [a.name, a.value])))}>`
            + `<path${attributes({ d: arrow.getAttribute('d'), fill: getComputedStyle(arrow).fill })}/></marker></defs>`);
    }
    for (const line of canvas.querySelectorAll('.p-board-svg .p-line')) {
        const style = getComputedStyle(line);
        const shape = Object.fromEntries(['x1', 'y1', 'x2', 'y2', 'd', 'marker-start', 'marker-end', 'stroke-dasharray']
            .map(a => [a, line.getAttribute(a)]));
        parts.push(`<${line.tagName}${attributes({
            ...shape,
            fill: 'none',
            stroke: style.stroke,
            'stroke-width': style.strokeWidth,
            opacity: opacity(style)
        })}/>`);
    }
    const origin = canvas.getBoundingClientRect();
    const frame = element => {
        const rect = element.getBoundingClientRect();
        return { x: rect.left - origin.left, y: rect.top - origin.top, width: rect.width, height: rect.height };
    };
    const text = (element, x, y, anchor) => {
        const style = getComputedStyle(element);
        return `<text${attributes({
            x, y,
            'text-anchor': anchor,
            'dominant-baseline': 'middle',
            'font-family': style.fontFamily,
            'font-size': style.fontSize,
            fill: style.color
        })}>${escapeXml(element.innerText.trim())}</text>`;
    };
    for (const box of canvas.querySelectorAll('.p-box')) {
        const style = getComputedStyle(box);
        const f = frame(box);
        const border = parseFloat(style.borderTopWidth) || 0;
        const body = box.querySelector('.p-box-body') || box;
        parts.push(`<g${attributes({ opacity: opacity(style) })}>`
            // The border is drawn inside the box, as CSS does.
            + `<rect${attributes({
                x: f.x + border / 2,
                y: f.y + border / 2,
                width: f.width - border,
                height: f.height - border,
                rx: parseFloat(style.borderTopLeftRadius) || null,
                fill: style.backgroundColor,
                stroke: style.borderTopColor,
                'stroke-width': border || null
            })}/>`
            + text(body, f.x + border + (parseFloat(getComputedStyle(body).paddingLeft) || 0),
                f.y + parseFloat(style.fontSize), 'start')
            + '</g>');
    }
    for (const label of canvas.querySelectorAll('.p-relation-label')) {
        const style = getComputedStyle(label);
        const f = frame(label);
        parts.push(`<g${attributes({ opacity: opacity(style) })}>`
            + `<rect${attributes({ ...f, fill: style.backgroundColor })}/>`
            + text(label, f.x + f.width / 2, f.y + f.height / 2, 'middle')
            + '</g>');
    }
    return {
        width,
        height,
        svg: `<svg xmlns="http://www.w3.org/2000/svg"${attributes({ width, height, viewBox: `0 0 ${width} ${height}` })}>${parts.join('')}</svg>`
    };
}

async function exportImage(board, canvas, ext, name, pixelRatio, background) {
    const { svg, width, height } = buildSvg(board, canvas, background);
    const svgUrl = 'data:image/svg+xml;charset=utf-8,' + encodeURIComponent(svg);
    let url = svgUrl;
    if (ext === 'png') {
        const image = new Image();
        await new Promise((resolve, reject) => {
            image.onload = resolve;
            image.onerror = () => reject(new Error('The board could not be drawn as an image.'));
            image.src = svgUrl;
        });
        const ratio = pixelRatio > 0 ? pixelRatio : 1;
        const output = document.createElement('canvas');
        output.width = Math.max(1, Math.round(width * ratio));
        output.height = Math.max(1, Math.round(height * ratio));
        const context = output.getContext('2d');
        context.scale(ratio, ratio);
        context.drawImage(image, 0, 0, width, height);
        url = output.toDataURL('image/png');
    }
    const link = document.createElement('a');
    link.href = url;
    link.download = name;
    document.body.appendChild(link);
    link.click();
    link.remove();
    return url;
}
