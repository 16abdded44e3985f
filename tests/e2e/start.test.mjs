import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import { startApp, openBoard, box, model, until } from './board.mjs';

let app;
before(async () => { app = await startApp(); });
after(async () => { await app.stop(); });

test('the page draws the boxes and lines where the model puts them', async () => {
    const { page, errors } = await openBoard(app);
    const canvas = await page.locator('.p-board-canvas').boundingBox();
    const scale = parseFloat(await page.locator('.p-board[data-scale]').getAttribute('data-scale'));
    for (const name of ['Álgebra', 'Cálculo', 'Física', 'Química', 'Diseño']) {
        const m = await model(page, name);
        const r = await box(page, name).boundingBox();
        assert.ok(Math.abs(r.x - canvas.x - m.x * scale) < 1, name + ' x');
        assert.ok(Math.abs(r.y - canvas.y - m.y * scale) < 1, name + ' y');
    }
    const bend = page.locator('circle.p-vertex');
    const cx = await bend.getAttribute('cx');
    const bendBox = await bend.boundingBox();
    assert.ok(Math.abs(bendBox.x + bendBox.width / 2 - canvas.x - parseFloat(await bend.getAttribute('data-x')) * scale) < 1);
    assert.equal(await page.locator(`line.p-line[x2="${cx}"]`).count(), 1, 'a segment ends at the bend');
    assert.equal(await page.locator(`line.p-line[x1="${cx}"]`).count(), 1, 'a segment starts at the bend');
    assert.equal(await page.locator('.p-line[marker-end]').count(), 1, 'one arrow');
    assert.equal(await page.locator('path.p-line-self').count(), 1, 'one self-loop');
    const label = await page.locator('.p-relation-label', { hasText: 'base de' }).boundingBox();
    const a = await box(page, 'Álgebra').boundingBox();
    const b = await box(page, 'Cálculo').boundingBox();
    assert.ok(label.x > a.x + a.width && label.x + label.width < b.x, 'the label sits between its boxes');
    assert.deepEqual(errors, []);
    await page.close();
});

test('search dims the boxes whose names do not match, accents or not, and Escape clears', async () => {
    const { page } = await openBoard(app);
    const dimmed = () => page.locator('.p-board .p-box.p-item-board-opacity').count();
    await page.click('.p-board-search-cont button');
    for (const text of ['fisi', 'FÍSI']) {
        await page.fill('.p-board-search-cont input', text);
        await until(async () => await dimmed() === 4, text);
        assert.equal(await box(page, 'Física').getAttribute('class').then(c => c.includes('opacity')), false);
    }
    await page.press('.p-board-search-cont input', 'Escape');
    await until(async () => await dimmed() === 0, 'the filter to clear');
    assert.equal(await page.locator('.p-board-search-cont input').count(), 0);
    await page.close();
});
