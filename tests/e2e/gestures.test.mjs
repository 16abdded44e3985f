import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import { startApp, openBoard, box, model, centre, drag, status, until } from './board.mjs';

let app;
before(async () => { app = await startApp(); });
after(async () => { await app.stop(); });

const moved = (page, name, x, y) => until(async () => {
    const m = await model(page, name);
    return m.x === x && m.y === y;
}, `${name} at ${x}, ${y}`);

test('dragging a box moves it, and a selected group moves together', async () => {
    const { page } = await openBoard(app);
    const from = await centre(page, 'Álgebra');
    await drag(page, from, { x: from.x + 100, y: from.y + 150 });
    await moved(page, 'Álgebra', 140, 210);
    await until(async () => await status(page).textContent() === 'Board changed: 5 boxes, 4 relations', 'the status');

    await box(page, 'Química').click();
    await box(page, 'Física').click({ modifiers: ['Control'] });
    await until(async () => await page.locator('.p-box-selected').count() === 2, 'two selected');
    const physics = await centre(page, 'Física');
    await drag(page, physics, { x: physics.x - 50, y: physics.y + 20 });
    await moved(page, 'Física', 550, 80);
    await moved(page, 'Química', 550, 360);
    await page.close();
});

test('resizing from a corner or side handle, never under the minimum size', async () => {
    const { page } = await openBoard(app);
    await box(page, 'Cálculo').click();
    const handle = async (name, n) => {
        const r = await box(page, name).locator(`[data-handle="${n}"]`).boundingBox();
        return { x: r.x + r.width / 2, y: r.y + r.height / 2 };
    };
    const bottomRight = await handle('Cálculo', 5);
    await drag(page, bottomRight, { x: bottomRight.x + 40, y: bottomRight.y + 30 });
    await until(async () => (await model(page, 'Cálculo')).width === 200, 'the wider box');
    assert.deepEqual(await model(page, 'Cálculo'), { x: 320, y: 60, width: 200, height: 130 });

    const topLeft = await handle('Cálculo', 1);
    await drag(page, topLeft, { x: topLeft.x + 190, y: topLeft.y + 190 });
    await until(async () => (await model(page, 'Cálculo')).width === 100, 'the smallest box');
    assert.deepEqual(await model(page, 'Cálculo'), { x: 420, y: 90, width: 100, height: 100 });

    // Side handles lie where connecting shows its ports, which a selected box does not show.
    await box(page, 'Química').click();
    const left = await handle('Química', 8);
    await drag(page, left, { x: left.x - 30, y: left.y });
    await until(async () => (await model(page, 'Química')).x === 570, 'the box widened to the left');
    const right = await handle('Química', 4);
    await drag(page, right, { x: right.x + 20, y: right.y });
    await until(async () => (await model(page, 'Química')).width === 210, 'the box widened to the right');
    await page.close();
});

test('a drag snaps to the grid', async () => {
    const { page } = await openBoard(app, '?grid=50');
    const from = await centre(page, 'Álgebra');
    await drag(page, from, { x: from.x + 33, y: from.y + 27 });
    await moved(page, 'Álgebra', 50, 100);
    await page.close();
});

test('Ctrl+A then an arrow moves every box, Ctrl+Z puts them back', async () => {
    const { page } = await openBoard(app);
    const xs = () => page.locator('.p-board .p-box').evaluateAll(boxes => boxes.map(b => +b.dataset.x));
    const before = await xs();
    await page.mouse.click(500, 600);
    await page.keyboard.press('Control+a');
    await until(async () => await page.locator('.p-box-selected').count() === 5, 'all selected');
    await page.keyboard.press('ArrowRight');
    await until(async () => (await xs()).every((x, i) => x === before[i] + 5), 'every box moved');
    await page.keyboard.press('Control+z');
    await until(async () => (await xs()).every((x, i) => x === before[i]), 'every box back');
    await page.close();
});

test('Ctrl+wheel zooms', async () => {
    const { page } = await openBoard(app);
    await page.mouse.move(500, 600);
    await page.keyboard.down('Control');
    await page.mouse.wheel(0, -100);
    await page.keyboard.up('Control');
    await until(async () => await page.locator('.p-bz-percent-base').textContent() === '110%', '110%');
    assert.equal(await page.locator('.p-board[data-scale]').getAttribute('data-scale'), '1.1');
    await page.close();
});

test('dragging the background pans the board', async () => {
    const { page } = await openBoard(app);
    await page.setViewportSize({ width: 600, height: 350 });
    await drag(page, { x: 260, y: 230 }, { x: 160, y: 180 });
    const scroll = await page.locator('.p-board[data-scale]').evaluate(b => [b.scrollLeft, b.scrollTop]);
    assert.deepEqual(scroll, [100, 50]);
    await page.close();
});

test('with ?drag=select a rectangle selects the boxes inside it', async () => {
    const { page } = await openBoard(app, '?drag=select');
    const canvas = await page.locator('.p-board-canvas').boundingBox();
    await drag(page, { x: canvas.x + 20, y: canvas.y + 30 }, { x: canvas.x + 500, y: canvas.y + 200 });
    await until(async () => await page.locator('.p-box-selected').count() === 2, 'two selected');
    await page.waitForTimeout(300); // the click that ended the drag must not clear them
    assert.equal(await page.locator('.p-box-selected').count(), 2);
    assert.equal(await page.locator('.p-box-selected', { hasText: 'Álgebra' }).count(), 1);
    assert.equal(await page.locator('.p-box-selected', { hasText: 'Cálculo' }).count(), 1);
    await page.close();
});

test('a right-click near the right edge opens a menu inside the board, and its Undo undoes', async () => {
    const { page } = await openBoard(app);
    const from = await centre(page, 'Diseño');
    await drag(page, from, { x: from.x + 60, y: from.y });
    await moved(page, 'Diseño', 100, 340);
    const board = await page.locator('.p-board[data-scale]').boundingBox();
    await page.mouse.click(board.x + board.width - 30, board.y + 200, { button: 'right' });
    const menu = page.locator('.p-board-context-menu');
    await until(async () => await menu.evaluate(m => m.style.visibility === 'visible').catch(() => false), 'the menu');
    const r = await menu.boundingBox();
    assert.ok(r.x >= board.x && r.x + r.width <= board.x + board.width, 'inside the board');
    await menu.getByText('Undo').click();
    await moved(page, 'Diseño', 40, 340);
    assert.equal(await menu.count(), 0);
    await page.close();
});
