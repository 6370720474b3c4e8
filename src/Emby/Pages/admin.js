(function () {
  'use strict';
  var q = new URLSearchParams(location.search).get('api_key');
  if (q) sessionStorage.setItem('IxviTixToken', q);
  var $ = function (id) { return document.getElementById(id); };
  var CONFIG = '/Plugins/8b3c2f4e-5d6a-4e7b-9c1d-2e3f4a5b6c7d/Configuration';
  var FIELDS = ['Label', 'ApiBase', 'Resource', 'ClientIdOverride'];
  var config = {};
  var timer = null;

  // Reads a property by its C# name, falling back to camelCase.
  function g(o, k) {
    if (!o) return undefined;
    var v = o[k];
    return v === undefined ? o[k[0].toLowerCase() + k.slice(1)] : v;
  }

  function token() {
    var c = window.ApiClient;
    return c && c.accessToken ? c.accessToken() : sessionStorage.getItem('IxviTixToken') || '';
  }

  async function call(method, path, body) {
    var init = { method: method, headers: { 'X-Emby-Token': token() } };
    if (body !== undefined) {
      init.headers['Content-Type'] = 'application/json';
      init.body = JSON.stringify(body);
    }
    var r = await fetch(path, init);
    var t = await r.text();
    var o = null;
    try { o = t ? JSON.parse(t) : null; } catch (e) { o = t; }
    if (!r.ok) throw new Error((typeof o === 'string' ? o : g(o, 'Message') || g(o, 'Error')) || r.status + ' ' + r.statusText);
    return o;
  }

  async function run(f) {
    $('error').textContent = '';
    try { await f(); } catch (e) { $('error').textContent = e.message; }
  }

  function el(tag, text) {
    var e = document.createElement(tag);
    if (text != null) e.textContent = text;
    return e;
  }

  function when(d) { return d ? new Date(d).toLocaleString() : 'never'; }

  function button(label, path) {
    var b = el('button', label);
    b.onclick = function () { run(async function () { await call('POST', path); await load(); }); };
    return b;
  }

  function row(u) {
    var s = g(u, 'Status') || {};
    var id = encodeURIComponent(g(u, 'Id'));
    var tr = el('tr');
    var code = el('td');
    if (g(s, 'UserCode')) {
      code.appendChild(el('b', g(s, 'UserCode')));
      var uri = g(s, 'VerificationUri') || '', a = el('a', uri);
      if (/^https?:/i.test(uri)) { a.href = uri; a.target = '_blank'; a.rel = 'noopener'; }
      code.append(' at ', a, ' until ' + when(g(s, 'CodeExpiresAt')));
    }
    [g(u, 'Name'), (g(s, 'State') || '') + (g(s, 'Failure') ? ': ' + g(s, 'Failure') : ''),
      g(s, 'Username') || '', g(s, 'Trakt') || '',
      when(g(s, 'LastPassAt')) + (g(s, 'LastPassOutcome') ? ' (' + g(s, 'LastPassOutcome') + ')' : ''),
      [g(s, 'PendingReleases') || 0, g(s, 'ReviewItems') || 0, g(s, 'BaselineCount') || 0].join(' / ')
    ].forEach(function (t) { tr.appendChild(el('td', t)); });
    tr.appendChild(code);
    var act = el('td');
    act.append(button('Link', '/IxviTix/Users/' + id + '/Link'), ' ', button('Unlink', '/IxviTix/Users/' + id + '/Unlink'));
    tr.appendChild(act);
    return tr;
  }

  async function load() {
    var p = await call('GET', '/IxviTix/Status');
    var users = g(p, 'Users') || [];
    $('notice').textContent = g(p, 'StartupFailure') || (g(p, 'ClientConfigured') === false
      ? 'No client id is configured: set the client id override below.' : '');
    $('users').replaceChildren.apply($('users'), users.map(row));
    clearTimeout(timer);
    if (users.some(function (u) { return g(g(u, 'Status'), 'State') === 'Pending'; }))
      timer = setTimeout(function () { run(load); }, 4000);
  }

  $('refresh').onclick = function () { run(load); };
  $('syncNow').onclick = function () {
    run(async function () {
      await call('POST', '/IxviTix/SyncNow');
      $('syncMsg').textContent = 'Sync started at ' + new Date().toLocaleTimeString() + '.';
    });
  };
  $('config').onsubmit = function (ev) {
    ev.preventDefault();
    FIELDS.forEach(function (k) { config[k] = $(k).value.trim(); });
    run(async function () {
      $('configMsg').textContent = '';
      await call('POST', CONFIG, config);
      $('configMsg').textContent = 'Saved. It takes effect when the plug-in next starts.';
    });
  };

  run(load);
  run(async function () {
    config = (await call('GET', CONFIG)) || {};
    FIELDS.forEach(function (k) { $(k).value = g(config, k) || ''; });
  });
})();
