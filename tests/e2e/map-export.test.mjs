import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import { readFile } from 'node:fs/promises';
import { startApp, openBoard, drag, until } from './board.mjs';

let app;
before(async () => { app = await startApp(); });
after(async () => { await app.stop(); });

test('the map frame follows the scroll, and dragging it scrolls the board', async () => {
    const { page } = await openBoard(app);
    await page.setViewportSize({ width: 700, height: 380 });
    await page.click('.p-bz-arrow-open-content');
    const frame = page.locator('.p-bz-area-show');
    await until(async () => (await frame.evaluate(f => f.style.width)) !== '', 'the frame');
    const board = page.locator('.p-board[data-scale]');
    // The miniature boxes are drawn at the map's scale (to two decimals).
    const ratio = await page.evaluate(() =>
        parseFloat(document.querySelector('.p-box-mini').style.width) / parseFloat(document.querySelector('.p-board .p-box').dataset.w));
    await board.evaluate(b => { b.scrollLeft = 100; b.scrollTop = 40; });
    await until(async () => Math.abs(parseFloat(await frame.evaluate(f => f.style.left)) - 100 * ratio) < 0.1, 'the frame to move');
    assert.ok(Math.abs(parseFloat(await frame.evaluate(f => f.style.top)) - 40 * ratio) < 0.1);
    const r = await frame.boundingBox();
    await drag(page, { x: r.x + r.width / 2, y: r.y + r.height / 2 }, { x: r.x + r.width / 2 + 10, y: r.y + r.height / 2 });
    const scrolled = await board.evaluate(b => b.scrollLeft);
    assert.ok(Math.abs(scrolled - (100 + 10 / ratio)) < 1, `scrolled to ${scrolled}`);
    await page.close();
});

async function exportFrom(page, option) {
    const board = await page.locator('.p-board[data-scale]').boundingBox();
    await page.mouse.click(board.x + 400, board.y + 600, { button: 'right' });
    const download = page.waitForEvent('download');
    await page.locator('.p-board-context-menu').getByText(option).click();
    const file = await download;
    return { name: file.suggestedFilename(), content: await readFile(await file.path()) };
}

test('Export PNG downloads tablero.png at the canvas size times the pixel ratio', async () => {
    const { page } = await openBoard(app);
    const canvas = await page.locator('.p-board-canvas').boundingBox();
    const { name, content } = await exportFrom(page, 'Export PNG');
    assert.equal(name, 'tablero.png');
    assert.equal(content.toString('ascii', 1, 4), 'PNG');
    assert.deepEqual([content.readUInt32BE(16), content.readUInt32BE(20)], [canvas.width * 2, canvas.height * 2]);
    await until(async () => await page.locator('[role=status]').textContent() === 'Exported tablero.png', 'the status');
    await page.close();
});

test('Export SVG downloads a rectangle per box and the lines', async () => {
    const { page } = await openBoard(app);
    const { name, content } = await exportFrom(page, 'Export SVG');
    const svg = content.toString();
    assert.equal(name, 'tablero.svg');
    assert.equal(svg.match(/<rect [^>]*stroke=/g).length, 5);
    assert.equal(svg.match(/<line /g).length, 4);
    assert.equal(svg.match(/<path [^>]*stroke=/g).length, 1);
    assert.match(svg, /marker-end="url\(#/);
    for (const text of ['Álgebra', 'Diseño', 'base de']) assert.ok(svg.includes(`>${text}</text>`), text);
    await page.close();
});
