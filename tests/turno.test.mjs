// Browser tests of the Turno page: the app and the turn server's stand-in run on loopback, Debian's chromium drives the page.
import { test, before, after, beforeEach } from 'node:test';
import assert from 'node:assert/strict';
import { spawn } from 'node:child_process';
import { createServer } from 'node:net';
import { chromium } from 'playwright-core';

const root = new URL('..', import.meta.url).pathname;
const cajero = { nombre: 'ana', nombre_completo: 'ANA LÓPEZ', puesto: 'CAJERO', sucursal: '1', imei: 'C1', id_usuario: '10' };
const coordinador = { ...cajero, nombre_completo: 'LUIS PÉREZ', puesto: 'COORDINADOR', imei: 'M1', id_puesto: '7', id_usuario: '20' };
let browser, app, stub, base, api;

function freePort() {
    return new Promise(resolve => {
        const server = createServer().listen(0, '127.0.0.1', () => {
            const { port } = server.address();
            server.close(() => resolve(port));
        });
    });
}

// Starts a built ASP.NET Core program and resolves once it listens.
function start(dll, cwd, args) {
    const child = spawn('dotnet', [dll, ...args], { cwd });
    let out = '';
    return new Promise((resolve, reject) => {
        child.stdout.on('data', d => { out += d; if (out.includes('Application started')) resolve(child); });
        child.on('exit', code => reject(new Error(`${dll} exited with ${code}: ${out}`)));
    });
}

function stop(child) {
    return new Promise(resolve => { child.once('exit', resolve); child.kill(); });
}

before(async () => {
    base = `http://127.0.0.1:${await freePort()}`;
    api = `http://127.0.0.1:${await freePort()}`;
    app = await start('bin/Debug/net10.0/ralsaLia.dll', root + 'src', ['--urls', base, '--TurnosApi', api]);
    browser = await chromium.launch({
        executablePath: '/usr/bin/chromium',
        args: ['--no-sandbox', '--disable-gpu', '--disable-background-networking', '--disable-component-update', '--disable-sync'],
    });
});

after(async () => {
    await browser?.close();
    for (const child of [app, stub]) if (child) await stop(child);
});

// A fresh stand-in for every test, so that each starts with the sample's full queues.
beforeEach(async () => {
    if (stub) await stop(stub);
    stub = await start('bin/Debug/net10.0/TurnosApi.dll', root + 'stubs/TurnosApi', ['--urls', api, '--data', 'turnos.json']);
});

// A page whose alerts are collected in page.alerts.
async function newPage(t) {
    const page = await browser.newPage();
    t.after(() => page.close());
    page.alerts = [];
    page.on('dialog', dialog => { page.alerts.push(dialog.message()); dialog.accept(); });
    return page;
}

test('open the Turno page: the header fills from sessionStorage, jQuery loads, and without a session it goes to /', async t => {
    const page = await newPage(t);
    await page.addInitScript(session => Object.entries(session).forEach(([k, v]) => sessionStorage.setItem(k, v)), cajero);
    await page.goto(base + '/Turno');
    await page.waitForFunction(() => document.getElementById('nombre').textContent !== '');
    assert.equal(await page.textContent('#sucursal'), 'SUCURSAL: 1');
    assert.equal(await page.textContent('#tipo'), 'CAJA EN SERVICIO: C1');
    assert.equal(await page.textContent('#nombre'), 'ANA LÓPEZ');
    assert.equal(await page.evaluate(() => typeof jQuery), 'function');

    const guest = await newPage(t);
    await guest.goto(base + '/Turno');
    await guest.waitForURL(base + '/');
});
