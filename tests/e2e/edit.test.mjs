import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import { startApp, openBoard, centre, drag, status, until } from './board.mjs';

let app;
before(async () => { app = await startApp(); });
after(async () => { await app.stop(); });

// Drags from the bottom port of Álgebra, shown while the pointer is over the box.
async function connectFrom(page, to) {
    const from = await centre(page, 'Álgebra');
    await page.mouse.move(from.x, from.y);
    const port = page.locator('.p-port[data-port="bottom"]');
    await until(() => port.isVisible(), 'the ports');
    const r = await port.boundingBox();
    await drag(page, { x: r.x + r.width / 2, y: r.y + r.height / 2 }, to);
}

test('dragging from a port to a box connects them; dropped on empty board it adds nothing', async () => {
    const { page } = await openBoard(app);
    const relations = page.locator('.p-board-svg g.p-relation');
    await connectFrom(page, { x: 700, y: 650 });
    await page.waitForTimeout(300);
    assert.equal(await relations.count(), 4);
    assert.equal(await status(page).textContent(), 'Ready');
    await connectFrom(page, await centre(page, 'Diseño'));
    await until(async () => await relations.count() === 5, 'a fifth line');
    await until(async () => await status(page).textContent() === 'Board changed: 5 boxes, 5 relations', 'the status');
    await page.close();
});

test('an arrow end dropped on a box corner stays there, dropped off the box it returns to the border', async () => {
    const { page } = await openBoard(app);
    const canvas = await page.locator('.p-board-canvas').boundingBox();
    const line = page.locator('g.p-relation[data-arrow="end"] line.p-line');
    const end = async () => [await line.getAttribute('x2'), await line.getAttribute('y2')];
    assert.deepEqual(await end(), ['600', '110']);
    await drag(page, { x: canvas.x + 600, y: canvas.y + 110 }, { x: canvas.x + 600, y: canvas.y + 160 });
    await until(async () => (await end())[1] === '160', 'the end at the corner');
    assert.deepEqual(await end(), ['600', '160']);
    await drag(page, { x: canvas.x + 600, y: canvas.y + 160 }, { x: canvas.x + 540, y: canvas.y + 250 });
    await until(async () => (await end())[1] === '110', 'the end back on the border');
    assert.deepEqual(await end(), ['600', '110']);
    await page.close();
});

test('a double-click on a line adds a bend, which can be moved, and a double-click removes it', async () => {
    const { page } = await openBoard(app);
    const canvas = await page.locator('.p-board-canvas').boundingBox();
    const bend = page.locator('g.p-relation[data-arrow="end"] circle.p-vertex');
    await page.mouse.dblclick(canvas.x + 540, canvas.y + 110);
    await until(async () => await bend.count() === 1, 'the bend');
    assert.deepEqual([await bend.getAttribute('data-x'), await bend.getAttribute('data-y')], ['540', '110']);
    assert.equal(await page.locator('g.p-relation[data-arrow="end"] line.p-line').count(), 2);
    await drag(page, { x: canvas.x + 540, y: canvas.y + 110 }, { x: canvas.x + 540, y: canvas.y + 210 });
    await until(async () => await bend.getAttribute('data-y') === '210', 'the bend moved');
    await page.mouse.dblclick(canvas.x + 540, canvas.y + 210);
    await until(async () => await bend.count() === 0, 'the bend removed');
    await page.close();
});
