// Stand-in for the MongoDB server (mongod): an in-memory MongoDB wire-protocol server that answers
// only what this project's MongoDB.Driver calls need. Matching, updates, sorting, projection and
// aggregation are done by mingo. Usage: node server.js [port] [user] [password]
'use strict';
const net = require('net');
const crypto = require('crypto');
const { BSON, ObjectId, Long, Binary } = require('bson');
const { Query, Aggregator, update } = require('mingo'); // the default entry point registers all operators

const [port = 27018, user = 'nialarms', password = 'nialarms-password'] = process.argv.slice(2);
const dbs = {}; // db name -> collection name -> { docs, indexes }
const cursors = new Map();
let nextCursorId = 1, nextConnectionId = 1;

class MongoError extends Error {
    constructor(code, codeName, errmsg) { super(errmsg); this.code = code; this.codeName = codeName; }
}
const idIndex = { v: 2, key: { _id: 1 }, name: '_id_' };
const getColl = (db, name, create) => {
    const d = dbs[db] || (create ? (dbs[db] = {}) : {});
    return d[name] || (create ? (d[name] = { docs: [], indexes: [idIndex] }) : undefined);
};
const docsOf = (db, name) => (getColl(db, name) || { docs: [] }).docs;
const matcher = filter => new Query(filter || {});

function cursorReply(ns, docs, batchSize) {
    const size = batchSize == null ? 101 : batchSize || docs.length;
    let id = 0;
    if (docs.length > size) {
        id = nextCursorId++;
        cursors.set(id, { ns, docs: docs.slice(size) });
    }
    return { cursor: { firstBatch: docs.slice(0, size), id: Long.fromNumber(id), ns }, ok: 1 };
}

// The part of an upsert's filter that becomes the new document's fields (equality conditions).
function seedFrom(q) {
    const doc = {};
    for (const [k, v] of Object.entries(q || {})) {
        if (k === '$and') v.forEach(c => Object.assign(doc, seedFrom(c)));
        else if (!k.startsWith('$') && !(v && v.constructor === Object && Object.keys(v).some(x => x.startsWith('$')))) doc[k] = v;
    }
    return doc;
}

function applyUpdate(doc, u, arrayFilters, isInsert) {
    if (!Object.keys(u).some(k => k.startsWith('$'))) {
        const id = doc._id;
        Object.keys(doc).forEach(k => delete doc[k]);
        return Object.assign(doc, id === undefined ? {} : { _id: id }, u), true;
    }
    const { $setOnInsert, ...ops } = u;
    const changed = update(doc, ops, arrayFilters).length > 0;
    return isInsert && $setOnInsert ? update(doc, { $set: $setOnInsert }).length > 0 || changed : changed;
}

function insertDoc(coll, doc) {
    if (doc._id === undefined) doc = { _id: new ObjectId(), ...doc };
    if (coll.docs.some(d => matcher({ _id: doc._id }).test(d))) {
        throw new MongoError(11000, 'DuplicateKey', `E11000 duplicate key error collection dup key: { _id: ${doc._id} }`);
    }
    coll.docs.push(doc);
    return doc;
}

function writeResult(items, fn) {
    const writeErrors = [];
    items.forEach((item, index) => {
        try { fn(item, index); } catch (e) { writeErrors.push({ index, code: e.code || 1, errmsg: e.message }); }
    });
    return writeErrors.length ? { writeErrors } : {};
}

const commands = {
    hello(cmd, conn) {
        const reply = {
            helloOk: true, isWritablePrimary: true, ismaster: true, maxBsonObjectSize: 16777216,
            maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
            logicalSessionTimeoutMinutes: 30, connectionId: conn.id, minWireVersion: 0, maxWireVersion: 21,
            readOnly: false, ok: 1,
        };
        if (cmd.saslSupportedMechs?.replace(/^[^.]*\./, '') === user) {
            reply.saslSupportedMechs = ['SCRAM-SHA-256'];
        }
        return reply;
    },
    buildinfo: () => ({ version: '7.0.0', versionArray: [7, 0, 0, 0], maxBsonObjectSize: 16777216, ok: 1 }),
    ping: () => ({ ok: 1 }),
    getlasterror: () => ({ err: null, n: 0, ok: 1 }),
    endsessions: () => ({ ok: 1 }),
    saslstart(cmd, conn) {
        if (cmd.mechanism !== 'SCRAM-SHA-256') throw new MongoError(2, 'BadValue', `Unsupported mechanism ${cmd.mechanism}`);
        const clientFirst = Buffer.from(cmd.payload.buffer).toString();
        const bare = clientFirst.replace(/^[^,]*,[^,]*,/, '');
        const name = /(?:^|,)n=([^,]*)/.exec(bare)[1].replace(/=2C/g, ',').replace(/=3D/g, '=');
        const nonce = /(?:^|,)r=([^,]*)/.exec(bare)[1] + crypto.randomBytes(18).toString('base64');
        const salt = crypto.randomBytes(16), iterations = 15000;
        const serverFirst = `r=${nonce},s=${salt.toString('base64')},i=${iterations}`;
        conn.sasl = { skip: !!cmd.options?.skipEmptyExchange, name, nonce, bare, serverFirst, salted: crypto.pbkdf2Sync(password.normalize('NFKC'), salt, iterations, 32, 'sha256') };
        return { conversationId: 1, done: false, payload: new Binary(Buffer.from(serverFirst)), ok: 1 };
    },
    saslcontinue(cmd, conn) {
        const s = conn.sasl;
        if (!s) throw new MongoError(17, 'ProtocolError', 'No SASL session state found');
        if (s.verified) return { conversationId: 1, done: true, payload: new Binary(Buffer.alloc(0)), ok: 1 };
        const final = Buffer.from(cmd.payload.buffer).toString();
        const withoutProof = final.replace(/,p=.*$/, '');
        const proof = Buffer.from(/,p=(.*)$/.exec(final)[1], 'base64');
        const hmac = (key, data) => crypto.createHmac('sha256', key).update(data).digest();
        const authMessage = `${s.bare},${s.serverFirst},${withoutProof}`;
        const storedKey = crypto.createHash('sha256').update(hmac(s.salted, 'Client Key')).digest();
        const signature = hmac(storedKey, authMessage);
        const clientKey = Buffer.from(proof.map((b, i) => b ^ signature[i]));
        const ok = s.name === user && /(?:^|,)r=([^,]*)/.exec(withoutProof)[1] === s.nonce &&
            crypto.createHash('sha256').update(clientKey).digest().equals(storedKey);
        if (!ok) { conn.sasl = null; throw new MongoError(18, 'AuthenticationFailed', 'Authentication failed.'); }
        conn.authenticated = s.verified = true;
        const payload = new Binary(Buffer.from('v=' + hmac(hmac(s.salted, 'Server Key'), authMessage).toString('base64')));
        return { conversationId: 1, done: s.skip, payload, ok: 1 };
    },
    insert(cmd) {
        const coll = getColl(cmd.$db, cmd.insert, true);
        let n = 0;
        const res = writeResult(cmd.documents || [], doc => { insertDoc(coll, doc); n++; });
        return { n, ...res, ok: 1 };
    },
    find(cmd) {
        let cursor = matcher(cmd.filter).find(docsOf(cmd.$db, cmd.find), cmd.projection);
        if (cmd.sort) cursor = cursor.sort(cmd.sort);
        if (cmd.skip) cursor = cursor.skip(cmd.skip);
        if (cmd.limit) cursor = cursor.limit(Math.abs(cmd.limit));
        const batchSize = cmd.singleBatch || cmd.limit < 0 ? 0 : cmd.batchSize;
        return cursorReply(`${cmd.$db}.${cmd.find}`, cursor.all(), batchSize);
    },
    getmore(cmd) {
        const id = Number(cmd.getMore), c = cursors.get(id);
        if (!c) throw new MongoError(43, 'CursorNotFound', `cursor id ${id} not found`);
        const batch = c.docs.splice(0, cmd.batchSize || c.docs.length);
        if (!c.docs.length) cursors.delete(id);
        return { cursor: { nextBatch: batch, id: Long.fromNumber(c.docs.length ? id : 0), ns: c.ns }, ok: 1 };
    },
    killcursors(cmd) {
        cmd.cursors.forEach(id => cursors.delete(Number(id)));
        return { cursorsKilled: cmd.cursors, cursorsNotFound: [], cursorsAlive: [], cursorsUnknown: [], ok: 1 };
    },
    update(cmd) {
        const coll = getColl(cmd.$db, cmd.update, true);
        let n = 0, nModified = 0;
        const upserted = [];
        const res = writeResult(cmd.updates || [], (u, index) => {
            const q = matcher(u.q);
            const hits = coll.docs.filter(d => q.test(d)).slice(0, u.multi ? undefined : 1);
            hits.forEach(d => { n++; if (applyUpdate(d, u.u, u.arrayFilters)) nModified++; });
            if (!hits.length && u.upsert) {
                const doc = seedFrom(u.q);
                applyUpdate(doc, u.u, u.arrayFilters, true);
                if (doc._id === undefined && u.q?._id !== undefined) doc._id = u.q._id;
                upserted.push({ index, _id: insertDoc(coll, doc)._id });
                n++;
            }
        });
        return { n, nModified, ...(upserted.length ? { upserted } : {}), ...res, ok: 1 };
    },
    delete(cmd) {
        const coll = getColl(cmd.$db, cmd.delete);
        let n = 0;
        const res = writeResult(cmd.deletes || [], d => {
            if (!coll) return;
            const q = matcher(d.q);
            let hits = coll.docs.filter(doc => q.test(doc));
            if (d.limit) hits = hits.slice(0, 1);
            coll.docs = coll.docs.filter(doc => !hits.includes(doc));
            n += hits.length;
        });
        return { n, ...res, ok: 1 };
    },
    count(cmd) {
        let docs = matcher(cmd.query).find(docsOf(cmd.$db, cmd.count)).all().slice(cmd.skip || 0);
        if (cmd.limit) docs = docs.slice(0, Math.abs(cmd.limit));
        return { n: docs.length, ok: 1 };
    },
    aggregate(cmd) {
        const docs = new Aggregator(cmd.pipeline).run(docsOf(cmd.$db, cmd.aggregate));
        return cursorReply(`${cmd.$db}.${cmd.aggregate}`, docs, cmd.cursor?.batchSize);
    },
    createindexes(cmd) {
        const coll = getColl(cmd.$db, cmd.createIndexes), created = !coll;
        const c = coll || getColl(cmd.$db, cmd.createIndexes, true), before = c.indexes.length;
        cmd.indexes.forEach(ix => { if (!c.indexes.some(i => i.name === ix.name)) c.indexes.push({ v: 2, ...ix }); });
        return { createdCollectionAutomatically: created, numIndexesBefore: before, numIndexesAfter: c.indexes.length, ok: 1 };
    },
    listindexes(cmd) {
        const coll = getColl(cmd.$db, cmd.listIndexes);
        if (!coll) throw new MongoError(26, 'NamespaceNotFound', `ns does not exist: ${cmd.$db}.${cmd.listIndexes}`);
        return cursorReply(`${cmd.$db}.${cmd.listIndexes}`, coll.indexes, cmd.cursor?.batchSize);
    },
    listcollections(cmd) {
        const all = Object.keys(dbs[cmd.$db] || {}).map(name => ({ name, type: 'collection', options: {}, info: { readOnly: false }, idIndex }));
        return cursorReply(`${cmd.$db}.$cmd.listCollections`, matcher(cmd.filter).find(all).all(), cmd.cursor?.batchSize);
    },
    create(cmd) {
        if (getColl(cmd.$db, cmd.create)) throw new MongoError(48, 'NamespaceExists', `Collection ${cmd.$db}.${cmd.create} already exists.`);
        getColl(cmd.$db, cmd.create, true);
        return { ok: 1 };
    },
    drop(cmd) {
        if (dbs[cmd.$db]) delete dbs[cmd.$db][cmd.drop];
        return { ok: 1 };
    },
    dropdatabase(cmd) {
        delete dbs[cmd.$db];
        return { ok: 1 };
    },
    renamecollection(cmd) {
        const split = ns => [ns.slice(0, ns.indexOf('.')), ns.slice(ns.indexOf('.') + 1)];
        const [fromDb, from] = split(cmd.renameCollection), [toDb, to] = split(cmd.to);
        const coll = getColl(fromDb, from);
        if (!coll) throw new MongoError(26, 'NamespaceNotFound', 'Source collection does not exist');
        if (getColl(toDb, to) && !cmd.dropTarget) throw new MongoError(48, 'NamespaceExists', 'Target namespace exists');
        delete dbs[fromDb][from];
        (dbs[toDb] = dbs[toDb] || {})[to] = coll;
        return { ok: 1 };
    },
    listdatabases: () => ({
        databases: Object.keys(dbs).map(name => ({ name, sizeOnDisk: 0, empty: false })), totalSize: 0, ok: 1,
    }),
};
commands.ismaster = commands.hello;
const openCommands = ['hello', 'ismaster', 'buildinfo', 'ping', 'saslstart', 'saslcontinue', 'endsessions'];

function run(cmd, conn) {
    const name = Object.keys(cmd)[0], key = name.toLowerCase();
    try {
        if (!commands[key]) throw new MongoError(59, 'CommandNotFound', `no such command: '${name}'`);
        if (!conn.authenticated && !openCommands.includes(key)) {
            throw new MongoError(13, 'Unauthorized', `command ${name} requires authentication`);
        }
        return commands[key](cmd, conn);
    } catch (e) {
        return { ok: 0, errmsg: e.message, code: e.code || 8000, codeName: e.codeName || 'InternalError' };
    }
}

const parse = (buf, at = 0) => BSON.deserialize(buf.subarray(at, at + buf.readInt32LE(at)), { promoteValues: true });
const ser = doc => BSON.serialize(doc, { ignoreUndefined: true });
const frame = (requestId, opCode, body) => {
    const header = Buffer.alloc(16);
    header.writeInt32LE(16 + body.length, 0);
    header.writeInt32LE(requestId & 0x7fffffff, 4);
    header.writeInt32LE(requestId, 8);
    header.writeInt32LE(opCode, 12);
    return Buffer.concat([header, body]);
};

function handle(msg, conn) {
    const requestId = msg.readInt32LE(4), opCode = msg.readInt32LE(12);
    if (opCode === 2013) {
        const flags = msg.readUInt32LE(16), end = msg.length - (flags & 1 ? 4 : 0);
        let cmd, at = 20;
        const sequences = {};
        while (at < end) {
            if (msg[at] === 0) { cmd = parse(msg, at + 1); at += 1 + msg.readInt32LE(at + 1); continue; }
            const size = msg.readInt32LE(at + 1), stop = at + 1 + size, nul = msg.indexOf(0, at + 5);
            const docs = sequences[msg.toString('utf8', at + 5, nul)] = [];
            for (let p = nul + 1; p < stop; p += msg.readInt32LE(p)) docs.push(parse(msg, p));
            at = stop;
        }
        const reply = run(Object.assign(cmd, sequences), conn);
        if (!(flags & 2)) conn.socket.write(frame(requestId, 2013, Buffer.concat([Buffer.alloc(5), ser(reply)])));
    } else if (opCode === 2004) {
        const nul = msg.indexOf(0, 20), ns = msg.toString('utf8', 20, nul);
        const query = parse(msg, nul + 9);
        const cmd = query.$query || query;
        cmd.$db = ns.slice(0, ns.indexOf('.'));
        const head = Buffer.alloc(20);
        head.writeInt32LE(1, 16);
        conn.socket.write(frame(requestId, 1, Buffer.concat([head, ser(run(cmd, conn))])));
    }
}

const server = net.createServer(socket => {
    const conn = { id: nextConnectionId++, socket, authenticated: false };
    let pending = Buffer.alloc(0);
    socket.on('data', chunk => {
        pending = Buffer.concat([pending, chunk]);
        while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
            const len = pending.readInt32LE(0);
            handle(pending.subarray(0, len), conn);
            pending = pending.subarray(len);
        }
    });
    socket.on('error', () => socket.destroy());
});
server.listen(Number(port), '127.0.0.1', () => console.log(`mongod stand-in listening on 127.0.0.1:${port}`));
['SIGTERM', 'SIGINT'].forEach(sig => process.on(sig, () => process.exit(0)));
