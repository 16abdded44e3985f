// Starts the built example on a free loopback port and drives it in Debian's Chromium.
import { spawn } from 'node:child_process';
import { createServer } from 'node:net';
import { fileURLToPath } from 'node:url';
import { chromium } from 'playwright-core';

const example = fileURLToPath(new URL('../../example/', import.meta.url));

const freePort = () => new Promise((resolve, reject) => {
    const server = createServer().on('error', reject);
    server.listen(0, '127.0.0.1', () => {
        const { port } = server.address();
        server.close(() => resolve(port));
    });
});

export async function startApp() {
    const url = `http://127.0.0.1:${await freePort()}`;
    const server = spawn('dotnet', ['bin/Debug/net10.0/Example.dll', '--urls', url], {
        cwd: example,
        env: { ...process.env, ASPNETCORE_ENVIRONMENT: 'Development', Logging__LogLevel__Default: 'Warning' },
        stdio: 'inherit'
    });
    for (let i = 0; ; i++) {
        try {
            if ((await fetch(url)).ok) break;
        } catch {
            if (i > 120) throw new Error('The example did not start at ' + url);
        }
        await new Promise(r => setTimeout(r, 250));
    }
    const browser = await chromium.launch({
        executablePath: '/usr/bin/chromium',
        headless: true,
        args: ['--no-sandbox', '--disable-background-networking', '--disable-component-update']
    });
    return {
        url,
        browser,
        async stop() {
            await browser.close();
            server.kill();
        }
    };
}

// Opens the page and waits until the board's script module has been created.
export async function openBoard(app, query = '') {
    const page = await app.browser.newPage({ viewport: { width: 1200, height: 800 }, acceptDownloads: true });
    const errors = [];
    page.on('pageerror', e => errors.push(e.message));
    page.on('console', m => m.type() === 'error' && errors.push(m.text()));
    await page.goto(app.url + '/' + query);
    await page.waitForSelector('.p-box');
    await page.waitForFunction(() => performance.getEntriesByType('resource').some(e => e.name.includes('PelremexBoard.razor.js')));
    await page.waitForTimeout(300);
    return { page, errors };
}

export const box = (page, name) => page.locator('.p-board .p-box', { hasText: name });

// The box's model position and size, from its data attributes.
export async function model(page, name) {
    const b = box(page, name);
    const read = async a => parseFloat(await b.getAttribute('data-' + a));
    return { x: await read('x'), y: await read('y'), width: await read('w'), height: await read('h') };
}

// The centre of a box on screen.
export async function centre(page, name) {
    const r = await box(page, name).boundingBox();
    return { x: r.x + r.width / 2, y: r.y + r.height / 2 };
}

export async function drag(page, from, to) {
    await page.mouse.move(from.x, from.y);
    await page.mouse.down();
    await page.mouse.move((from.x + to.x) / 2, (from.y + to.y) / 2, { steps: 4 });
    await page.mouse.move(to.x, to.y, { steps: 4 });
    await page.mouse.up();
}

export const status = page => page.locator('[role=status]');

export async function until(check, what) {
    for (let i = 0; i < 50; i++) {
        if (await check()) return;
        await new Promise(r => setTimeout(r, 100));
    }
    throw new Error('Timed out waiting for ' + what);
}
