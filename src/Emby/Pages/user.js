(function () {
  'use strict';
  var q = new URLSearchParams(location.search).get('api_key');
  if (q) sessionStorage.setItem('IxviTixToken', q);
  var $ = function (id) { return document.getElementById(id); };
  var KEYS = ['SyncEnabled', 'ServerToMp', 'MpToServer', 'RatingsToServer', 'UnwatchToMp', 'ResumeToServer', 'ToWatch'];
  var timer = null;

  // Reads a property by its C# name, falling back to camelCase and snake_case.
  function g(o, k) {
    if (!o) return undefined;
    var v = o[k];
    if (v === undefined) v = o[k[0].toLowerCase() + k.slice(1)];
    if (v === undefined) v = o[k.replace(/\B([A-Z])/g, '_$1').toLowerCase()];
    return v;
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

  function when(d) { return d ? new Date(d).toLocaleString() : 'never'; }

  function show(s) {
    $('error').textContent = g(s, 'StartupFailure') || '';
    var state = g(s, 'State') || '';
    $('state').textContent = state || 'unknown';
    var user = g(s, 'Username');
    $('username').textContent = user ? 'as ' + user : '';
    $('failure').textContent = g(s, 'Failure') || '';
    $('trakt').textContent = g(s, 'Trakt') || 'unknown';
    $('lastPass').textContent = when(g(s, 'LastPassAt')) + (g(s, 'LastPassOutcome') ? ' (' + g(s, 'LastPassOutcome') + ')' : '');
    ['PendingReleases', 'ReviewItems', 'BaselineCount'].forEach(function (k) {
      $(k[0].toLowerCase() + k.slice(1)).textContent = g(s, k) || 0;
    });
    $('toWatchState').textContent = g(s, 'ToWatch') || 'none';
    var code = g(s, 'UserCode');
    $('pending').hidden = !code;
    $('code').textContent = code || '';
    var uri = g(s, 'VerificationUri') || '';
    $('verify').textContent = uri;
    $('verify').href = /^https?:/i.test(uri) ? uri : '#';
    $('expires').textContent = when(g(s, 'CodeExpiresAt'));
    var set = g(s, 'Settings');
    KEYS.forEach(function (k) { $(k).checked = !!g(set, k); });
    clearTimeout(timer);
    if (state === 'Pending') timer = setTimeout(refresh, 4000);
  }

  // Runs an action, showing its error in place of the status' message.
  async function run(f) {
    $('error').textContent = '';
    try { await f(); } catch (e) { $('error').textContent = e.message; }
  }

  function refresh() { return run(async function () { show(await call('GET', '/IxviTix/Me/Status')); }); }
  function act(path) { return function () { run(async function () { show(await call('POST', path)); }); }; }

  $('link').onclick = act('/IxviTix/Me/Link');
  $('unlink').onclick = act('/IxviTix/Me/Unlink');
  $('reset').onclick = act('/IxviTix/Me/ToWatch/Reset');
  $('bring').onclick = function () {
    run(async function () {
      var r = await call('POST', '/IxviTix/Me/BringEarlierWatches');
      $('bringCount').textContent = (g(r, 'Count') || 0) + ' queued';
    });
  };
  $('settings').onsubmit = function (ev) {
    ev.preventDefault();
    var body = {};
    KEYS.forEach(function (k) { body[k] = $(k).checked; });
    run(async function () {
      $('saved').textContent = '';
      show(await call('PUT', '/IxviTix/Me/Settings', body));
      $('saved').textContent = 'Saved.';
    });
  };
  refresh();
})();
