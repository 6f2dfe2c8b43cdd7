// The parent panel page. It talks to WebUiWindow only through JSON string messages: each request
// is a UiRequest (keys are the member names), each answer a UiReply with the same Id, and every
// two seconds a UiReply of Type "state". Every message carries the latest snapshot, which may be
// null. The page never navigates: views are shown and hidden in this one document.
'use strict';

var webview = window.chrome.webview;
var sequence = 0;
var waiting = {};
var snapshot = null;
var lastReply = {};
var configText = '';
var usageOffset = 0;

var modeNames = {
  idle: '当前未开启课堂管控',
  'class': '课堂管控中 · 访问拦截会记录',
  study: '作业管控中 · 白名单持续生效',
  locked: '家长已锁定'
};
var kindNames = { meeting: '会议', compiler: '编程工具', custom: '学习软件' };
var usageKinds = { app_opened: '软件', site_opened: '网站' };
var dayNames = ['周日', '周一', '周二', '周三', '周四', '周五', '周六'];

function $(id) { return document.getElementById(id); }

// Sends one request; the promise resolves with its reply.
function send(command, fields) {
  var request = { Command: command, Id: String(++sequence) };
  for (var key in fields) request[key] = fields[key];
  webview.postMessage(JSON.stringify(request));
  $('status').classList.add('busy');
  return new Promise(function (resolve) { waiting[request.Id] = resolve; });
}

// Shows a reply's error or notice. An Ok false reply without Error is a quiet cancel.
function report(reply) {
  var box = $('message');
  if (!reply.Ok && reply.Error) {
    box.textContent = reply.Error;
    box.className = 'error';
    box.hidden = false;
  } else if (reply.Notice) {
    box.textContent = reply.Notice;
    box.className = 'notice';
    box.hidden = false;
  } else if (reply.Ok) {
    box.hidden = true;
  }
  return reply;
}

// Runs a command and shows its outcome; startClass may ask to confirm first.
function run(command, fields) {
  return send(command, fields).then(function (reply) {
    report(reply);
    if (reply.Confirm) ask(reply.Confirm, command, fields);
    return reply;
  });
}

function ask(text, command, fields) {
  $('confirm-text').textContent = text;
  $('confirm').hidden = false;
  $('confirm-yes').onclick = function () {
    $('confirm').hidden = true;
    var again = {};
    for (var key in fields) again[key] = fields[key];
    again.Confirmed = true;
    run(command, again);
  };
  $('confirm-no').onclick = function () { $('confirm').hidden = true; };
}

webview.addEventListener('message', function (event) {
  var reply = JSON.parse(event.data);
  render(reply);
  if (reply.Type === 'reply' && waiting[reply.Id]) {
    var resolve = waiting[reply.Id];
    delete waiting[reply.Id];
    if (Object.keys(waiting).length === 0) $('status').classList.remove('busy');
    resolve(reply);
  }
});

// ---- rendering -------------------------------------------------------------------------------

function el(tag, text, className) {
  var node = document.createElement(tag);
  if (text !== undefined && text !== null) node.textContent = text;
  if (className) node.className = className;
  return node;
}

function button(text, action, className) {
  var node = el('button', text, className);
  node.type = 'button';
  node.onclick = action;
  return node;
}

function row(cells) {
  var tr = el('tr');
  cells.forEach(function (cell) {
    var td = el('td');
    if (cell instanceof Node) td.appendChild(cell); else td.textContent = cell === undefined || cell === null ? '' : cell;
    tr.appendChild(td);
  });
  return tr;
}

function fill(tbody, rows, emptyText, columns) {
  tbody.textContent = '';
  rows.forEach(function (tr) { tbody.appendChild(tr); });
  if (rows.length === 0) {
    var td = el('td', emptyText, 'empty');
    td.colSpan = columns;
    var tr = el('tr');
    tr.appendChild(td);
    tbody.appendChild(tr);
  }
}

function localTime(utc) {
  if (!utc) return '';
  var time = new Date(utc);
  return isNaN(time.getTime()) ? utc : time.toLocaleString('zh-CN', { hour12: false });
}

// Matches PolicyRules.IsNotExpired: null never expires; anything unreadable counts as expired.
function expiryText(utc) {
  if (utc === null || utc === undefined) return '永久';
  var time = new Date(utc);
  if (isNaN(time.getTime()) || time <= new Date()) return '已过期';
  return '至 ' + localTime(utc);
}

function render(reply) {
  snapshot = reply.Snapshot || null;
  var config = (snapshot && snapshot.Config) || null;
  renderStatus(reply, config);
  var text = JSON.stringify(config);
  if (text !== configText) {
    configText = text;
    renderLists(config);
    renderSettings(config);
  }
  renderPhone(reply, config);
  if (reply.Checks) renderChecks(reply.Checks);
  if (reply.Apps) renderInstalled(reply.Apps, reply.UnreadableSources);
  if (reply.PickedPath) pickPath(reply.PickedPath, reply.PickedName);
  if (reply.Usage) renderUsage(reply.Usage);
}

function renderStatus(reply, config) {
  var parts = [reply.Connected ? '后台已连接' : '后台暂时没有连接，当前保护状态无法确认'];
  if (snapshot) {
    parts.push(snapshot.Maintenance ? '维护中' : (modeNames[snapshot.Mode] || snapshot.Mode || ''));
  } else {
    parts.push('尚未取得当前状态');
  }
  $('status').textContent = parts.join(' · ');
  $('version').textContent = reply.Version ? '版本 ' + reply.Version : '';

  $('home-mode').textContent = snapshot ? (snapshot.Maintenance ? '维护中' : (modeNames[snapshot.Mode] || snapshot.Mode || '—')) : '尚未取得当前状态，请稍候或点「刷新」。';
  var time = '';
  if (snapshot && snapshot.Mode === 'study') {
    time = '持续限制中 · 由家长结束，或按已设置的计划切换。';
  } else if (snapshot && snapshot.Mode === 'class') {
    if (snapshot.ClassPermanent) {
      time = '永久学习 · 由家长手动结束，重启后仍保持限制。';
    } else if (snapshot.ClassEndsUtc) {
      var end = new Date(snapshot.ClassEndsUtc);
      var left = Math.max(0, Math.ceil((end - new Date()) / 60000));
      time = '剩余 ' + left + ' 分钟 · ' + end.toLocaleTimeString('zh-CN', { hour: '2-digit', minute: '2-digit', hour12: false }) + ' 结束';
    }
  }
  $('home-time').textContent = time;
  var health = snapshot && snapshot.Health;
  $('home-health').textContent = !reply.Connected ? '后台暂时没有连接，当前保护状态无法确认。'
    : !health ? '尚未收到后台检查结果。'
    : '守护检查：' + (health.Message || health.Status || '') + (health.LastCheckUtc ? '（' + localTime(health.LastCheckUtc) + '）' : '');
}

function renderChecks(checks) {
  var list = $('checks');
  list.textContent = '';
  checks.forEach(function (check) {
    var item = el('li', null, check.Level);
    item.appendChild(el('strong', check.Name));
    item.appendChild(document.createTextNode('：' + (check.Message || '')));
    list.appendChild(item);
  });
}

function renderLists(config) {
  var apps = (config && config.Apps) || [];
  fill($('apps'), apps.map(function (app) {
    return row([app.Name, app.Path, kindNames[app.Kind] || app.Kind, app.Enabled ? '启用' : '停用', expiryText(app.ExpiresUtc),
      actions(function () { editApp(app); }, function () { run('removeApp', { Value: app.Id }); })]);
  }), '还没有允许的软件。', 6);

  var sites = (config && config.Sites) || [];
  fill($('sites'), sites.map(function (site) {
    return row([site.Name, site.Host, site.IncludeSubdomains ? '包含' : '', site.AllowMedia ? '允许' : '', site.Enabled ? '启用' : '停用', expiryText(site.ExpiresUtc),
      actions(function () { editSite(site); }, function () { run('removeSite', { Value: site.Id }); })]);
  }), '还没有允许的网站。', 7);

  var schedules = (config && config.Schedules) || [];
  fill($('schedules'), schedules.map(function (item) {
    var days = (item.Days || '').split(',').filter(function (d) { return d !== ''; })
      .map(function (d) { return dayNames[d] || d; }).join('、');
    return row([item.Name, days, (item.Start || '') + ' – ' + (item.End || ''), item.Enabled ? '启用' : '停用',
      actions(function () { editSchedule(item); }, function () { run('removeSchedule', { Value: item.Id }); })]);
  }), '还没有课表。', 5);
}

function actions(edit, remove) {
  var span = el('span', null, 'row-actions');
  span.appendChild(button('编辑', edit));
  span.appendChild(button('删除', remove, 'danger'));
  return span;
}

function renderSettings(config) {
  var flags = document.querySelectorAll('[data-flag]');
  for (var i = 0; i < flags.length; i++) {
    flags[i].checked = !!(config && config[flags[i].dataset.flag]);
    flags[i].disabled = !config;
  }
  $('after-class').value = (config && config.AfterClassMode) || 'idle';
  $('after-class').disabled = !config;
  var scope = visionScope(config);
  $('vision-scope').textContent = scope.length ? '（范围：' + scope.join('、') + '）' : '（尚未选择识别范围）';
  $('vision-hint').hidden = scope.length > 0 || !(config && config.CloudVisionEnabled);
}

// The AI check needs a scope: the built-in browser or at least one allowed app.
function visionScope(config) {
  var scope = [];
  if (!config) return scope;
  if (config.CloudVisionBrowser) scope.push('内置学习浏览器');
  var ids = config.CloudVisionAppIds || [];
  (config.Apps || []).forEach(function (app) { if (ids.indexOf(app.Id) >= 0) scope.push(app.Name); });
  return scope;
}

function phoneReady(reply) {
  return reply.PhoneBound || !!(snapshot && snapshot.ParentRegistered);
}

function renderPhone(reply, config) {
  lastReply = reply;
  $('phone').textContent = reply.PhoneBound ? '（' + (reply.PhoneMasked || '已绑定手机') + '）' : '（未绑定手机）';
  $('sms-hint').hidden = phoneReady(reply) || !!(config && config.SmsEnabled);
}

function renderInstalled(apps, unreadable) {
  $('installed').hidden = false;
  $('installed-note').textContent = apps.length + ' 个' + (unreadable ? '，另有 ' + unreadable + ' 处登记无法读取' : '');
  fill($('installed-list'), apps.map(function (app) {
    var choose = app.Added ? el('span', '已添加', 'muted') : button('选用', function () {
      var form = $('app-form');
      form.reset();
      form.Name.value = app.Name || '';
      form.Path.value = app.Path || '';
      form.scrollIntoView();
    });
    return row([app.Name, app.Publisher, app.Origin, choose]);
  }), '没有找到可选的软件。', 4);
}

function pickPath(path, name) {
  var form = $('app-form');
  form.Path.value = path;
  if (!form.Name.value) form.Name.value = name || '';
}

function renderUsage(page) {
  var records = page.Records || [];
  fill($('usage'), records.map(function (r) {
    return row([r.Day, usageKinds[r.Kind] || r.Kind, r.Target, r.Count, localTime(r.FirstAtUtc), localTime(r.LastAtUtc), r.Source]);
  }), page.Error || '没有记录。', 7);
  usageOffset = page.Offset || 0;
  var total = page.Total || 0;
  $('usage-note').textContent = total ? '第 ' + (usageOffset + 1) + '–' + (usageOffset + records.length) + ' 条，共 ' + total + ' 条' : '';
  $('usage-prev').disabled = usageOffset <= 0;
  $('usage-next').disabled = usageOffset + records.length >= total;
}

// ---- forms -----------------------------------------------------------------------------------

var expiryChoices = [[-1, '保持不变'], [0, '永久'], [30, '30 分钟'], [60, '1 小时'], [120, '2 小时'], [1440, '1 天'], [10080, '7 天']];

// Editing offers "keep" first; adding starts at permanent.
function setExpiry(form, editing) {
  var select = form.Expiry;
  select.textContent = '';
  expiryChoices.forEach(function (choice) {
    if (choice[0] < 0 && !editing) return;
    var option = el('option', choice[1]);
    option.value = choice[0];
    select.appendChild(option);
  });
}

function editApp(app) {
  var form = $('app-form');
  form.Value.value = app.Id;
  form.Name.value = app.Name || '';
  form.Path.value = app.Path || '';
  form.Kind.value = app.Kind || 'custom';
  form.Enabled.checked = !!app.Enabled;
  setExpiry(form, true);
  $('app-form-title').textContent = '编辑软件';
  form.scrollIntoView();
}

function editSite(site) {
  var form = $('site-form');
  form.Value.value = site.Id;
  form.Host.value = site.Host || '';
  form.Name.value = site.Name || '';
  form.Subdomains.checked = !!site.IncludeSubdomains;
  form.Media.checked = !!site.AllowMedia;
  form.Enabled.checked = !!site.Enabled;
  setExpiry(form, true);
  $('site-form-title').textContent = '编辑网站';
  form.scrollIntoView();
}

function editSchedule(item) {
  var form = $('schedule-form');
  form.Value.value = item.Id;
  form.Name.value = item.Name || '';
  var days = (item.Days || '').split(',');
  var boxes = form.querySelectorAll('[name=Day]');
  for (var i = 0; i < boxes.length; i++) boxes[i].checked = days.indexOf(boxes[i].value) >= 0;
  form.Start.value = item.Start || '';
  form.End.value = item.End || '';
  form.Enabled.checked = !!item.Enabled;
  $('schedule-form-title').textContent = '编辑课表';
  form.scrollIntoView();
}

var formTitles = { 'app-form': '添加软件', 'site-form': '添加网站', 'schedule-form': '添加课表' };

// After a reset (or a save) a form adds a new entry again. A hidden input keeps its value through
// reset, so the Id is cleared here.
Object.keys(formTitles).forEach(function (id) {
  $(id).addEventListener('reset', function () {
    setTimeout(function () {
      var form = $(id);
      form.Value.value = '';
      if (form.Expiry) setExpiry(form, false);
      $(id + '-title').textContent = formTitles[id];
    }, 0);
  });
});

// The service takes a bare domain; a pasted address keeps only its host name.
function bareHost(text) {
  text = text.trim();
  if (text.indexOf('/') < 0) return text;
  try { return new URL(text.indexOf('://') < 0 ? 'https://' + text : text).hostname; } catch (e) { return text; }
}

function onSubmit(id, action) {
  $(id).addEventListener('submit', function (event) {
    event.preventDefault();
    action(event.target);
  });
}

onSubmit('app-form', function (form) {
  run('saveApp', {
    Value: form.Value.value, Name: form.Name.value, Path: form.Path.value, Kind: form.Kind.value,
    Enabled: form.Enabled.checked, Expiry: Number(form.Expiry.value)
  }).then(function (reply) { if (reply.Ok) form.reset(); });
});

onSubmit('site-form', function (form) {
  form.Host.value = bareHost(form.Host.value);
  run('saveSite', {
    Value: form.Value.value, Host: form.Host.value, Name: form.Name.value, Subdomains: form.Subdomains.checked,
    Media: form.Media.checked, Enabled: form.Enabled.checked, Expiry: Number(form.Expiry.value)
  }).then(function (reply) { if (reply.Ok) form.reset(); });
});

onSubmit('schedule-form', function (form) {
  var days = [];
  var boxes = form.querySelectorAll('[name=Day]');
  for (var i = 0; i < boxes.length; i++) if (boxes[i].checked) days.push(boxes[i].value);
  days.sort();
  run('saveSchedule', {
    Value: form.Value.value, Name: form.Name.value, Days: days.join(','), Start: form.Start.value,
    End: form.End.value, Enabled: form.Enabled.checked
  }).then(function (reply) { if (reply.Ok) form.reset(); });
});

function queryUsage(offset) {
  var form = $('usage-form');
  run('usageQuery', { Value: form.Value.value, Minutes: Number(form.Minutes.value), Offset: Math.max(0, offset) });
}
onSubmit('usage-form', function () { queryUsage(0); });
$('usage-prev').onclick = function () { queryUsage(usageOffset - 50); };
$('usage-next').onclick = function () { queryUsage(usageOffset + 50); };

// ---- buttons ---------------------------------------------------------------------------------

var views = document.querySelectorAll('nav [data-view]');
for (var v = 0; v < views.length; v++) {
  views[v].onclick = function (event) {
    var name = event.target.dataset.view;
    for (var i = 0; i < views.length; i++) {
      views[i].classList.toggle('current', views[i] === event.target);
      $('view-' + views[i].dataset.view).hidden = views[i] !== event.target;
    }
    if (name === 'usage' && !$('usage').hasChildNodes()) queryUsage(0);
  };
}

var commands = document.querySelectorAll('[data-command]');
for (var c = 0; c < commands.length; c++) {
  commands[c].onclick = function (event) { run(event.target.dataset.command, {}); };
}

$('start-class').onclick = function () {
  $('checks').textContent = '';
  run('startClass', { Minutes: Number($('class-minutes').value) });
};
$('pick-exe').onclick = function () { run('pickExe', {}); };
$('scan-apps').onclick = function () { run('scanApps', {}); };

function changed(reply) {
  // A refused change leaves the control as the snapshot says.
  if (!reply.Ok) { configText = ''; render(reply); }
}

var flags = document.querySelectorAll('[data-flag]');
for (var f = 0; f < flags.length; f++) {
  flags[f].onchange = function (event) {
    var box = event.target;
    var config = snapshot && snapshot.Config;
    // Validation refuses the AI check without a scope, and SMS without a registered phone: point
    // to the legacy panel, where both are set, instead of sending a change that cannot pass.
    if (box.checked && box.dataset.flag === 'CloudVisionEnabled' && visionScope(config).length === 0) {
      box.checked = false;
      $('vision-hint').hidden = false;
      return;
    }
    if (box.checked && box.dataset.flag === 'SmsEnabled' && !phoneReady(lastReply)) {
      box.checked = false;
      $('sms-hint').hidden = false;
      return;
    }
    run('setFlag', { Value: box.dataset.flag, Minutes: box.checked ? 1 : 0 }).then(changed);
  };
}
$('after-class').onchange = function (event) {
  run('setChoice', { Value: 'AfterClassMode', Name: event.target.value }).then(changed);
};

setExpiry($('app-form'), false);
setExpiry($('site-form'), false);

// Last: the listener above is registered, so the host may now answer.
run('ready', {});
