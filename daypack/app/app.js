'use strict';
// The planner page: the model lives in memory and every change saves it whole through the native
// calls (POSTs to "native"), with the revision the last load or save returned.
let model = { nodes: [], pomodoro: {} }, revision = 0, token = null, calls = 0;
const $ = id => document.getElementById(id);
const say = text => { $('status').textContent = text || ''; };
const when = ms => new Date(ms).toLocaleString('fa-IR');

async function call(op, args) {
  const response = await fetch('native', {
    method: 'POST',
    headers: { 'X-Daypack': 'native', 'Content-Type': 'application/json' },
    body: JSON.stringify(Object.assign({ id: ++calls, op: op }, args))
  });
  const reply = await response.json();
  if (reply.error) throw new Error(reply.error);
  return reply.data;
}

const act = work => () => work().then(() => {}, error => say(error.message));

async function load() {
  const data = await call('load');
  model = data.payload ? JSON.parse(data.payload) : {};
  model.nodes = model.nodes || [];
  model.pomodoro = model.pomodoro || {};
  revision = data.revision;
  render();
}

async function save() {
  render();
  revision = (await call('save', { payload: JSON.stringify(model), revision: revision })).revision;
  say('');
}

function showSettings(settings) {
  $('folder').textContent = settings.folder;
  $('last').textContent = settings.last ? when(settings.last) : 'هنوز بکاپی نیست';
  $('lastPath').textContent = settings.lastPath || '';
}

async function refresh() {
  await load();
  showSettings(await call('settings'));
  if (await call('auto')) showSettings(await call('settings'));
}

const live = nodes => nodes.filter(node => node.kind === 'task' && node.trash == null);
const tasks = () => live(model.nodes);

function render() {
  const list = $('tasks');
  list.textContent = '';
  for (const task of tasks()) {
    const item = document.createElement('li'), done = document.createElement('input'), title = document.createElement('span'), trash = document.createElement('button');
    item.className = task.status;
    done.type = 'checkbox';
    done.checked = task.status === 'done';
    done.onchange = act(() => { task.status = done.checked ? 'done' : 'open'; return save(); });
    title.textContent = ' ' + task.title + (task.scheduledAt ? ' — ' + when(task.scheduledAt) : '') + ' ';
    trash.textContent = 'حذف';
    trash.onclick = act(() => { task.trash = Date.now(); return save(); });
    item.append(done, title, trash);
    list.append(item);
  }
  tick();
}

function tick() {
  const now = Date.now(), timer = model.pomodoro, phase = timer.focusEndsAt > now ? 'تمرکز' : timer.endsAt > now ? 'استراحت' : null;
  if (!phase) { $('left').textContent = ''; return; }
  const left = Math.ceil(((timer.focusEndsAt > now ? timer.focusEndsAt : timer.endsAt) - now) / 1000);
  $('left').textContent = phase + ' ' + Math.floor(left / 60) + ':' + String(left % 60).padStart(2, '0');
}

function text(kind) {
  if (kind === 'csv') {
    const cell = value => '"' + String(value).replace(/"/g, '""') + '"';
    return ['title,status,scheduledAt'].concat(tasks().map(task =>
      [task.title, task.status, task.scheduledAt ? new Date(task.scheduledAt).toISOString() : ''].map(cell).join(','))).join('\r\n') + '\r\n';
  }
  return tasks().map(task => (kind === 'md' ? '- [' + (task.status === 'done' ? 'x' : ' ') + '] ' : task.status === 'done' ? '✓ ' : '○ ')
    + task.title + (task.scheduledAt ? ' (' + when(task.scheduledAt) + ')' : '')).join('\n') + '\n';
}

$('add').onsubmit = event => {
  event.preventDefault();
  const at = $('at').value;
  model.nodes.push({ kind: 'task', id: crypto.randomUUID(), title: $('title').value, status: 'open', trash: null, scheduledAt: at ? new Date(at).getTime() : null });
  $('add').reset();
  act(save)();
};
$('start').onclick = act(() => {
  const focusEndsAt = Date.now() + $('focus').value * 60000;
  model.pomodoro = { focusEndsAt: focusEndsAt, endsAt: focusEndsAt + $('rest').value * 60000 };
  return save();
});
$('stop').onclick = act(() => { model.pomodoro = {}; return save(); });
$('pick').onclick = act(async () => { const settings = await call('folder'); if (settings) showSettings(settings); });
$('backup').onclick = act(async () => {
  const path = await call('backup');
  if (path) { say('بکاپ ذخیره شد: ' + path); showSettings(await call('settings')); }
});
$('inspect').onclick = act(async () => {
  const info = await call('inspect');
  $('restore').hidden = !info;
  if (!info) return;
  token = info.token;
  const count = live(JSON.parse(info.backup.payload).nodes || []).length;
  $('restoreInfo').textContent = info.name + ' — ساخته‌شده در ' + when(info.backup.created) + ' — ' + count + ' کار';
});
$('doRestore').onclick = act(async () => {
  const result = await call('restore', { token: token, revision: revision });
  $('restore').hidden = true;
  await load();
  say('بازیابی شد. نسخهٔ ایمنی داده‌های قبلی: ' + (result.safety || 'لازم نبود'));
});
$('cancel').onclick = act(async () => { await call('cancelRestore'); $('restore').hidden = true; });
for (const button of document.querySelectorAll('[data-export]')) {
  const kind = button.dataset.export;
  button.onclick = act(async () => {
    const path = await call('export', { name: 'daypack-' + new Date().toLocaleDateString('en-CA') + '.' + kind, text: text(kind) });
    if (path) say('ذخیره شد: ' + path);
  });
}
$('copy').onclick = act(async () => { await call('copyText', { text: text('md') }); say('کپی شد.'); });
window.DaypackReply = message => message.focus && act(refresh)();
setInterval(tick, 1000);
act(refresh)();
