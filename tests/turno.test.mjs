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

// A new page that accepts every alert.
async function newPage(t) {
    const page = await browser.newPage();
    t.after(() => page.close());
    page.on('dialog', dialog => dialog.accept());
    return page;
}

// Signs in through the stand-in at '/', which opens /Turno, and waits for the table's first fill.
async function signIn(t, session, turnos) {
    const page = await newPage(t);
    await page.goto(base + '/');
    for (const [key, value] of Object.entries(session)) {
        if (key === 'puesto') await page.selectOption('[name=puesto]', value);
        else await page.fill(`[name=${key}]`, value);
    }
    await page.click('button');
    await page.waitForURL(base + '/Turno');
    await waitRows(page, turnos);
    return page;
}

const press = (page, name) => page.getByRole('button', { name, exact: true }).click();

// Presses the button and answers the text of the alert that follows.
async function alertOn(page, name) {
    const dialog = page.waitForEvent('dialog');
    await press(page, name);
    return (await dialog).message();
}

// Presses the button and answers the stand-in's reply to the page's post.
async function replyTo(page, name) {
    const reply = page.waitForResponse(r => r.request().method() === 'POST' && /turnoSiguiente/.test(r.url()));
    await press(page, name);
    return (await reply).json();
}

// Waits until TURNOS SIGUIENTES lists exactly these turns, in order.
const waitRows = (page, turnos) => page.waitForFunction(turnos =>
    JSON.stringify([...document.querySelectorAll('#turnosBody tr')].map(tr => tr.cells[0].textContent)) === JSON.stringify(turnos), turnos);

const waitTurno = (page, turno) => page.waitForFunction(turno => document.getElementById('turno').textContent === turno, turno);

async function ask(path, body) {
    const reply = await fetch(`${api}/api/${path}`, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) });
    return reply.json();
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

test('a cashier sees the branch\'s cashier turns in order', async t => {
    const page = await signIn(t, cajero, ['A001', 'A002', 'A003']);
    const rows = await page.$$eval('#turnosBody tr', trs => trs.map(tr => [...tr.cells].slice(0, 3).map(td => td.textContent)));
    assert.deepEqual(rows, [['A001', 'GENERAL', 'DEPÓSITO'], ['A002', 'PREFERENTE', 'RETIRO'], ['A003', 'GENERAL', 'PAGO DE SERVICIOS']]);
});

test('Iniciar Caja shows ESTATUS: OPERANDO; for an unknown user it alerts "error al actualizar"', async t => {
    const page = await signIn(t, cajero, ['A001', 'A002', 'A003']);
    await press(page, 'Iniciar Caja');
    assert.equal(await page.textContent('#estatus'), 'ESTATUS: OPERANDO');

    const unknown = await signIn(t, { ...cajero, id_usuario: '99' }, ['A001', 'A002', 'A003']);
    assert.equal(await alertOn(unknown, 'Iniciar Caja'), 'error al actualizar');
});

test('before Iniciar Caja and after Pausar Caja, Llamar turno alerts and changes nothing', async t => {
    const page = await signIn(t, cajero, ['A001', 'A002', 'A003']);
    assert.equal(await alertOn(page, 'Llamar turno'), 'SE TIENE QUE INICIAR LA OPERACION');
    await press(page, 'Iniciar Caja');
    await press(page, 'Pausar Caja');
    assert.equal(await page.textContent('#estatus'), 'ESTATUS: DETENIDO');
    assert.equal(await alertOn(page, 'Llamar turno'), 'SE TIENE QUE INICIAR LA OPERACION');
    assert.deepEqual(await ask('turnoActual', { id_sucursal: '1', modulo: 'C1' }), []);
    assert.equal((await ask('proximosTurno', { id_sucursal: '1', tipo: 1 })).length, 3);
});

test('Llamar turno calls the first waiting turn; on an empty queue it alerts why', async t => {
    const page = await signIn(t, cajero, ['A001', 'A002', 'A003']);
    await press(page, 'Iniciar Caja');
    await press(page, 'Llamar turno');
    await waitTurno(page, 'A001');
    await waitRows(page, ['A002', 'A003']);
    for (const turno of ['A002', 'A003']) {
        await press(page, 'Llamar turno');
        await waitTurno(page, turno);
    }
    assert.match(await alertOn(page, 'Llamar turno'), /NO HAY TURNOS EN ESPERA/);
});

test('Atender turno serves the called turn; after Cancelar turno it alerts', async t => {
    const page = await signIn(t, cajero, ['A001', 'A002', 'A003']);
    await press(page, 'Iniciar Caja');
    await press(page, 'Llamar turno');
    await waitTurno(page, 'A001');
    assert.deepEqual(await replyTo(page, 'Atender turno'), [{ id_sucursal: '1', turno: 'A001', tipo: 'EN ATENCION' }]);
    assert.equal((await replyTo(page, 'Cancelar turno'))[0].tipo, 'CANCELADO');
    assert.match(await alertOn(page, 'Atender turno'), /NO TIENE TURNO/);
});

test('Cerrar Caja ends the desk\'s turn and leaves the others waiting', async t => {
    const page = await signIn(t, cajero, ['A001', 'A002', 'A003']);
    await press(page, 'Iniciar Caja');
    await press(page, 'Llamar turno');
    await waitTurno(page, 'A001');
    await press(page, 'Cerrar Caja');
    assert.match(await alertOn(page, 'Atender turno'), /NO TIENE TURNO/);
    await waitRows(page, ['A002', 'A003']);
});

test('SÍ on the second row brings that turn forward', async t => {
    const page = await signIn(t, cajero, ['A001', 'A002', 'A003']);
    await press(page, 'Iniciar Caja');
    await page.click('#turnosBody tr:nth-child(2) button');
    await waitTurno(page, 'A002');
    await waitRows(page, ['A001', 'A003']);
});

test('a coordinator sees only their turns, brings one forward and calls the next', async t => {
    const page = await signIn(t, coordinador, ['C001', 'C002', 'C004']);
    await press(page, 'Iniciar Caja');
    await page.click('#turnosBody tr:nth-child(2) button');
    await waitTurno(page, 'C002');
    await waitRows(page, ['C001', 'C004']);
    await press(page, 'Llamar turno');
    await waitTurno(page, 'C001');
    await waitRows(page, ['C004']);
});
