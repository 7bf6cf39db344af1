/*
 * Stand-in for the game's backend server (REST + Socket.IO), which this project cannot get.
 * It serves only what the C# scripts in src/ call: register/login/profile/delete, the two
 * Fun Target tables (URL prefix "" / event prefix "", and "lt1/" / "lt1-") with their rounds,
 * and Fun Roller bets with their roulette rounds. Everything is kept in memory.
 *
 * Start:  npm ci --prefix stubs/server && node stubs/server/server.js   (binds 127.0.0.1)
 * Env:    PORT (3000), STARTING_COINS (1000); phase lengths in seconds, fractions allowed:
 *         BET_SECONDS (20), AUTOSUBMIT_SECONDS (2), CALC_SECONDS (1), SPIN_SECONDS (6),
 *         RESULT_SECONDS (2), RO_BET_SECONDS (20), RO_DRAW_SECONDS (5).
 * Force logout: POST /api/users/login {email, password, deviceId} with a new deviceId (curl).
 */
'use strict';
const http = require('http');
const crypto = require('crypto');
const { Server } = require('socket.io');

const env = (k, d) => { const v = parseFloat(process.env[k]); return v >= 0 ? v : d; };
const PORT = parseInt(process.env.PORT, 10) || 3000;
const STARTING_COINS = Math.floor(env('STARTING_COINS', 1000));
const S = {
  bet: env('BET_SECONDS', 20), auto: env('AUTOSUBMIT_SECONDS', 2), calc: env('CALC_SECONDS', 1),
  spin: env('SPIN_SECONDS', 6), result: env('RESULT_SECONDS', 2),
  roBet: env('RO_BET_SECONDS', 20), roDraw: env('RO_DRAW_SECONDS', 5),
};
const sleep = (s) => new Promise((r) => setTimeout(r, s * 1000));
const now = () => new Date().toISOString();
const isAmount = (a) => Number.isInteger(a) && a > 0;
const sum = (list) => list.reduce((a, b) => a + b.amount, 0);

// ---- accounts and tokens ----
const users = new Map(); // _id -> {_id, acnumber, mobile, email, password, deviceId, coins, deleted, pending}
const tokens = new Map(); // token -> {userId, deviceId}
const findByEmail = (email) => [...users.values()].find((u) => u.email === email);
function newToken(u, deviceId) {
  const token = crypto.randomBytes(24).toString('hex');
  tokens.set(token, { userId: u._id, deviceId });
  return token;
}
// pot: '' and 'lt1-' for the Fun Target tables, 'ro' for Fun Roller
const balance = (u, pot) => ({ coins: u.coins, pendingWinningCoins: u.pending[pot], totalBalance: u.coins + u.pending[pot] });

let io;
const sockets = () => [...io.sockets.sockets.values()];

// ---- Fun Target tables ----
const TABLES = ['', 'lt1-'];
const tables = {};
for (const p of TABLES) tables[p] = { p, round: 0, phase: 'bidding', bids: new Map(), lastBids: new Map(), winners: [] };
const lastTen = (t) => ({
  success: true,
  data: { lastTenWinners: t.winners, currentPhase: t.phase, count: t.winners.length, fetchedAt: now() },
  timestamp: now(),
});

async function runTable(t) {
  const name = t.p || 'ft-';
  const emit = (ev, data) => io.emit(t.p + ev, data);
  const phase = async (ph, secs) => {
    t.phase = ph;
    emit('phaseChange', { roundNumber: t.round, phase: ph, duration: Math.ceil(secs), isJoker: false });
    await sleep(secs);
  };
  for (;;) {
    t.round++;
    t.phase = 'bidding';
    t.bids = new Map();
    for (const s of sockets()) {
      s.emit(t.p + 'newRound', {
        roundNumber: t.round, phase: 'bidding', duration: Math.ceil(S.bet),
        lastTenWinners: t.winners, isCheckLastBid: t.lastBids.has(s.data.userId),
      });
    }
    console.log(`[${name}] round ${t.round} bidding`);
    const ticks = Math.max(1, Math.ceil(S.bet));
    for (let left = ticks; left > 0; left--) {
      emit('timerUpdate', { roundNumber: t.round, phase: 'bidding', timeLeft: left, status: 'running' });
      await sleep(S.bet / ticks);
    }
    await phase('autosubmit', S.auto);
    await phase('calculating', S.calc);
    const w = Math.floor(Math.random() * 10);
    t.phase = 'playSpin';
    emit('playSpin', { roundNumber: t.round, winningNumber: w, phase: 'playSpin', timeLeft: Math.ceil(S.spin), timestamp: now() });
    await sleep(S.spin);
    t.phase = 'hold'; // result shown, bets stay closed until newRound
    t.winners = [w, ...t.winners].slice(0, 10);
    emit('roundResult', { roundNumber: t.round, winningNumber: String(w), winningColor: w % 2 ? 'red' : 'black', multiplier: 1 });
    let paid = 0;
    for (const [userId, bids] of t.bids) {
      const won = bids.filter((b) => b.bidNumber === w).reduce((a, b) => a + b.amount * 9, 0);
      if (!won) continue;
      const u = users.get(userId);
      u.pending[t.p] += won;
      paid++;
      for (const s of sockets().filter((s) => s.data.userId === userId)) {
        s.emit(t.p + 'balanceUpdate', {
          success: true, message: `You won ${won} coins`,
          data: { type: 'round_won', winningAmount: won, ...balance(u, t.p), roundWinningNumber: w },
          timestamp: now(),
        });
      }
    }
    console.log(`[${name}] round ${t.round} result ${w}: ${t.bids.size} bidder(s), ${paid} winner(s)`);
    t.lastBids = t.bids;
    await sleep(S.result);
  }
}

// ---- Fun Roller (roulette, 0-36) ----
const ro = { round: 0, phase: 'betting', bets: new Map() };
const RED = [1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36];
const ALL = [...Array(37).keys()];
const SIZE = { NUMBER: 1, STRAIGHT: 1, SPLIT: 2, STREET: 3, CORNER: 4, LINE: 6 };
const ALIAS = { SQUARE: 'CORNER', SIXLINE: 'LINE', '1TO18': 'LOW', '19TO36': 'HIGH' };
const GROUP = {
  RED: (n) => RED.includes(n), BLACK: (n) => n > 0 && !RED.includes(n),
  EVEN: (n) => n > 0 && n % 2 === 0, ODD: (n) => n % 2 === 1,
  LOW: (n) => n >= 1 && n <= 18, HIGH: (n) => n >= 19,
};
// The numbers a bet covers, or null when the bet is not understood. It pays 36 / count x.
function roNumbers(bet) {
  let type = String(bet.betType || '').trim().toUpperCase();
  type = ALIAS[type] || type;
  const vals = [].concat(bet.betValue == null ? [] : bet.betValue).map((v) => String(v).trim().toUpperCase());
  if (SIZE[type]) {
    const nums = vals.map((v) => (/^\d{1,2}$/.test(v) ? Number(v) : NaN));
    const ok = nums.length === SIZE[type] && nums.every((n) => n <= 36) && new Set(nums).size === nums.length;
    return ok ? nums : null;
  }
  if (GROUP[type]) return ALL.filter(GROUP[type]);
  const m = /^(DOZEN|COLUMN)([123])?$/.exec(type);
  if (!m) return null;
  // DOZEN: "1".."3" or 1ST/2ND/3RD; COLUMN: "1".."3" or 2TO1_TOP/MID/BOT (top = 1, as the client maps it)
  const words = m[1] === 'DOZEN' ? ['1ST', '2ND', '3RD'] : ['TOP', 'MID', 'BOT'];
  const v = vals[0] || '';
  const k = Number(m[2]) || (/^[123]$/.test(v) ? Number(v) : words.findIndex((x) => v.includes(x)) + 1);
  if (!k) return null;
  return ALL.filter((n) => n > 0 && (m[1] === 'DOZEN' ? Math.ceil(n / 12) === k : (n - 1) % 3 === k - 1));
}

async function runRoulette() {
  for (;;) {
    ro.round++;
    ro.phase = 'betting';
    ro.bets = new Map();
    await sleep(S.roBet);
    ro.phase = 'drawing';
    await sleep(S.roDraw);
    const w = Math.floor(Math.random() * 37);
    let paid = 0;
    for (const [userId, bets] of ro.bets) {
      const won = bets.reduce((a, b) => a + (b.nums.includes(w) ? Math.floor((b.amount * 36) / b.nums.length) : 0), 0);
      if (won) { users.get(userId).pending.ro += won; paid++; }
    }
    console.log(`[ro] round ${ro.round} drew ${w}: ${ro.bets.size} bettor(s), ${paid} winner(s)`);
  }
}

// ---- REST routes: handler({body, user}) -> [status, json] ----
const msg = (code, message, extra) => [code, { statusCode: code, status: code < 300 ? 1 : 0, message, ...extra }];
const fail = (code, message) => [code, { success: false, message }];
const OPEN = new Set(['POST /api/users/register', 'POST /api/users/login']);
const routes = {
  'POST /api/users/register': ({ body }) => {
    const { mobile, email, password, deviceId } = body;
    if (!email || !password) return msg(400, 'email and password are required');
    if (findByEmail(email)) return msg(400, 'Email already exists');
    const u = {
      _id: crypto.randomBytes(12).toString('hex'), acnumber: 'AC' + String(users.size + 1).padStart(8, '0'),
      mobile: String(mobile || ''), email, password, deviceId: String(deviceId || ''),
      coins: STARTING_COINS, deleted: false, pending: { '': 0, 'lt1-': 0, ro: 0 },
    };
    users.set(u._id, u);
    return msg(200, 'Registered successfully', { data: { accessToken: newToken(u, u.deviceId) } });
  },
  'POST /api/users/login': ({ body }) => {
    const u = findByEmail(body.email);
    if (!u || u.password !== body.password) return msg(401, 'Invalid email or password');
    const deviceId = String(body.deviceId || '');
    if (deviceId !== u.deviceId) {
      const old = [...tokens].filter(([, r]) => r.userId === u._id && r.deviceId !== deviceId).map(([t]) => t);
      old.forEach((t) => tokens.delete(t));
      for (const s of sockets().filter((s) => old.includes(s.data.token))) {
        s.emit('device-forceLogout', {
          success: true, forceLogout: true, oldDeviceId: s.data.deviceId, newDeviceId: deviceId,
          message: 'Your account was logged in on another device.', reason: 'new_device_login', timestamp: now(),
        });
      }
      console.log(`force logout ${u.acnumber}: ${old.length} token(s) of device "${u.deviceId}" revoked`);
      u.deviceId = deviceId;
    }
    return msg(200, 'Login successful', { data: { accessToken: newToken(u, deviceId) } });
  },
  'GET /api/users/profile': ({ user: u }) => msg(200, 'Profile fetched', {
    data: { user: u.deleted ? null : { _id: u._id, acnumber: u.acnumber, mobile: u.mobile, coins: u.coins } },
  }),
  'DELETE /api/users/me': ({ user: u }) => {
    u.deleted = true;
    return msg(200, 'Account deleted');
  },
  'POST /api/ro/bets': ({ body, user: u }) => {
    if (ro.phase !== 'betting') return fail(400, 'Betting is locked. Please wait for the next round.');
    const bets = body.bets;
    if (!Array.isArray(bets) || !bets.length) return fail(400, 'No bets given');
    const placed = bets.map((b) => ({ betType: b && b.betType, betValue: b && b.betValue, amount: b && b.amount, nums: b && roNumbers(b) }));
    const bad = placed.find((b) => !b.nums || !isAmount(b.amount));
    if (bad) return fail(400, `Invalid bet: ${JSON.stringify({ betType: bad.betType, betValue: bad.betValue, amount: bad.amount })}`);
    const total = sum(placed);
    if (total > u.coins) return fail(400, 'Insufficient coins');
    u.coins -= total;
    ro.bets.set(u._id, [...(ro.bets.get(u._id) || []), ...placed]);
    return [200, { success: true, message: 'Bets placed successfully', data: { roundNumber: ro.round, totalAmount: total, coins: u.coins } }];
  },
};
function potRoutes(base, pot) {
  routes[`GET ${base}users/winning-balance`] = ({ user: u }) =>
    [200, { success: true, message: 'Winning balance fetched', data: balance(u, pot) }];
  routes[`POST ${base}users/claim-winnings`] = ({ user: u }) => {
    const amount = u.pending[pot];
    u.coins += amount;
    u.pending[pot] = 0;
    return [200, { success: true, message: amount ? `Claimed ${amount} coins` : 'No winnings to claim', data: balance(u, pot) }];
  };
}
potRoutes('/api/ro/', 'ro');
for (const p of TABLES) {
  const base = p ? '/lt1/api/' : '/api/';
  const t = tables[p];
  potRoutes(base, p);
  routes[`POST ${base}bid`] = ({ body, user: u }) => {
    const bids = body.bids;
    if (!Array.isArray(bids) || !bids.length) return fail(400, 'No bids given');
    if (bids.some((b) => !b || !Number.isInteger(b.bidNumber) || b.bidNumber < 0 || b.bidNumber > 9 || !isAmount(b.amount))) {
      return fail(400, 'Invalid bid: bidNumber must be 0-9 and amount a positive whole number');
    }
    if (t.phase !== 'bidding' && t.phase !== 'autosubmit') return fail(400, 'Betting is closed for this round');
    const total = sum(bids);
    if (total > u.coins) return fail(400, 'Insufficient coins');
    u.coins -= total;
    const mine = t.bids.get(u._id) || [];
    t.bids.set(u._id, mine);
    for (const b of bids) {
      const same = mine.find((x) => x.bidNumber === b.bidNumber);
      if (same) same.amount += b.amount;
      else mine.push({ bidNumber: b.bidNumber, amount: b.amount });
    }
    return [200, { status: 0, error: 0, message: 'Bid placed successfully!' }];
  };
}

async function handle(req, res) {
  const path = req.url.split('?')[0];
  const key = `${req.method} ${path}`;
  const send = ([code, obj]) => {
    res.writeHead(code, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(obj));
  };
  res.on('finish', () => console.log(`${req.method} ${path} ${res.statusCode}`));
  let raw = '';
  for await (const chunk of req) raw += chunk;
  const route = routes[key];
  if (!route) return send([404, { message: `Not found: ${key}` }]);
  let body = {};
  if (raw.trim() && /json/i.test(req.headers['content-type'] || '')) {
    try { body = JSON.parse(raw); } catch { return send(fail(400, 'Invalid JSON body')); }
    if (!body || typeof body !== 'object') body = {};
  }
  let user;
  if (!OPEN.has(key)) {
    const m = /^Bearer\s+(\S+)/i.exec(req.headers.authorization || '');
    const rec = m && tokens.get(m[1]);
    if (!rec) return send(msg(401, 'Session expired or invalid token. Please log in again.'));
    user = users.get(rec.userId);
  }
  send(route({ body, user }));
}

// ---- HTTP + Socket.IO on one server ----
const server = http.createServer((req, res) => handle(req, res).catch((e) => {
  console.error(e);
  if (!res.headersSent) { res.writeHead(500, { 'Content-Type': 'application/json' }); res.end('{"message":"Server error"}'); }
}));
io = new Server(server);
io.use((socket, next) => {
  const token = socket.handshake.auth && socket.handshake.auth.token;
  const rec = tokens.get(token);
  if (!rec) {
    console.log('socket refused: unknown token');
    return next(new Error('Unauthorized: unknown token'));
  }
  Object.assign(socket.data, { token, userId: rec.userId, deviceId: rec.deviceId });
  next();
});
io.on('connection', (socket) => {
  const u = users.get(socket.data.userId);
  console.log(`socket connected: ${u.acnumber} (${socket.id})`);
  socket.on('disconnect', (reason) => console.log(`socket disconnected: ${u.acnumber} (${reason})`));
  for (const p of TABLES) {
    const t = tables[p];
    socket.emit(p + 'welcome', { success: true, message: `Welcome ${u.acnumber}`, roundNumber: t.round, phase: t.phase });
    socket.emit(p + 'lastTenWinners', lastTen(t));
    socket.on(p + 'lastTenWinners', () => socket.emit(p + 'lastTenWinners', lastTen(t)));
    socket.on(p + 'getUserLastBid', () => {
      const bids = t.lastBids.get(u._id) || [];
      socket.emit(p + 'userLastBidResponse', {
        success: true, message: bids.length ? 'Last bid found' : 'No last bid',
        data: { bids, hasLastBid: bids.length > 0 },
      });
    });
  }
});

server.listen(PORT, '127.0.0.1', () => {
  console.log(`game server stand-in on http://127.0.0.1:${PORT}`, JSON.stringify({ ...S, startingCoins: STARTING_COINS }));
  for (const p of TABLES) runTable(tables[p]);
  runRoulette();
});
