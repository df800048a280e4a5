// Stand-in for the reminder page at www.sollelor.net/uygulamalar/animsatici, which can't be reached
// here. It keeps the signed-in account, and each account's reminders and series, in localStorage
// (a JSON file in the browser profile folder), so signing in again brings an account's reminders
// back, and talks to the desktop program through desktopBridge. From the input line: signIn('id'),
// signOut(), addReminder('title', minutesFromNowOrDate, everyMinutes, times), complete('id'), list().
function load(accountId) {
    var kept = accountId ? JSON.parse(localStorage.getItem('reminder-page/' + accountId) || 'null') : null;
    return { accountId: accountId, reminders: kept ? kept.reminders : [], series: kept ? kept.series : [] };
}

var store = load(JSON.parse(localStorage.getItem('reminder-page') || '{"accountId":null}').accountId);
var pending = { completedLocally: [], acknowledgedCreates: [], acknowledgedIntents: [] };

function save() {
    localStorage.setItem('reminder-page', JSON.stringify({ accountId: store.accountId }));
    if (store.accountId)
        localStorage.setItem('reminder-page/' + store.accountId, JSON.stringify({ reminders: store.reminders, series: store.series }));
}

function snapshot() {
    desktopBridge.post({ type: 'snapshot', accountId: store.accountId, reminders: store.accountId ? store.reminders : [],
        series: store.accountId ? store.series : [], completedLocally: pending.completedLocally,
        acknowledgedCreates: pending.acknowledgedCreates, fullSnapshot: true, acknowledgedIntents: pending.acknowledgedIntents });
    pending = { completedLocally: [], acknowledgedCreates: [], acknowledgedIntents: [] };
}

function newId() {
    return 'xxxxxxxx-xxxx-4xxx-yxxx-xxxxxxxxxxxx'.replace(/[xy]/g, function (c) {
        var r = Math.floor(Math.random() * 16); return (c === 'x' ? r : (r & 3) | 8).toString(16);
    });
}

function find(id) { return store.reminders.filter(function (row) { return row.id === id; })[0]; }

function signIn(accountId) { store = load(accountId); save(); snapshot(); return 'signed in as ' + accountId; }

function signOut() { store = load(null); save(); snapshot(); return 'signed out'; }

function addReminder(title, when, everyMinutes, times) {
    var dueAt = typeof when === 'number' ? Date.now() + when * 60000 : Date.parse(when);
    var row = { id: newId(), title: title, dueAt: dueAt, revision: 1, repeatIntervalMinutes: everyMinutes || 1, repeatCount: times || null, completedAt: null };
    store.reminders.push(row); save(); snapshot();
    return row.id;
}

function complete(id) {
    var row = find(id);
    if (!row) return 'no reminder ' + id;
    row.completedAt = Date.now(); row.revision++;
    pending.completedLocally.push({ id: row.id, dueAt: row.dueAt }); save(); snapshot();
    return 'completed ' + row.title;
}

function list() {
    return store.reminders.map(function (row) {
        return row.id + ' ' + new Date(row.dueAt).toISOString() + ' ' + row.title + (row.completedAt ? ' (done)' : '');
    }).join('\n');
}

// A voice-created reminder is taken in, as a row or as a daily series, and acknowledged.
function takeCreate(item) {
    if (item.recurrence) {
        if (!store.series.some(function (s) { return s.id === item.id; }))
            store.series.push({ id: item.id, title: item.title, startDueAt: new Date(item.dueAt).toISOString(), timeZone: item.recurrence.timeZone,
                weekdays: item.recurrence.weekdays, throughDate: new Date(item.dueAt - 2 * 86400000).toISOString().slice(0, 10),
                repeatIntervalMinutes: item.repeatIntervalMinutes, repeatCount: item.repeatCount });
    } else if (!find(item.id)) {
        store.reminders.push({ id: item.id, title: item.title, dueAt: item.dueAt, revision: 1, repeatIntervalMinutes: item.repeatIntervalMinutes,
            repeatCount: item.repeatCount, completedAt: item.completed ? Date.now() : null });
    }
    pending.acknowledgedCreates.push(item.id);
}

// A completion or undo made on the desktop is applied to the row, or to a series occurrence whose
// id shares the series id's first 28 characters, and acknowledged.
function takeIntent(intent) {
    var row = find(intent.id);
    var series = store.series.filter(function (s) { return s.id.slice(0, 28) === intent.id.slice(0, 28); })[0];
    if (!row && series) {
        row = { id: intent.id, title: series.title, dueAt: intent.dueAt, revision: 1, repeatIntervalMinutes: series.repeatIntervalMinutes, repeatCount: series.repeatCount, seriesId: series.id };
        store.reminders.push(row);
    }
    if (row && row.dueAt === intent.dueAt) { row.completedAt = intent.completed ? intent.changedAt : null; row.revision++; }
    pending.acknowledgedIntents.push(intent);
}

desktopBridge.listen(function (message) {
    var mine = message.accountId === store.accountId && store.accountId;
    if (message.type === 'sync-request') snapshot();
    else if (message.type === 'wake-creates' && mine && message.reminders.length) { message.reminders.forEach(takeCreate); save(); snapshot(); }
    else if (message.type === 'completion-intents' && mine && message.intents.length) { message.intents.forEach(takeIntent); save(); snapshot(); }
    else if (message.type === 'notification-open') { var row = find(message.id); console.log('Reminder: ' + (row ? row.title : message.id)); }
});

console.log(store.accountId ? 'Signed in as ' + store.accountId : 'Not signed in: signIn(\'account\')');
desktopBridge.post({ type: 'state-request' });
