// The file manager page: lists a folder and drives the /api endpoints for upload, download,
// new folder / text file, rename, copy or cut and paste, delete, search and sign-out.
(function () {
  'use strict';
  var state = { path: window.__FS_CURRENT_PATH__ || '{{CURRENT_PATH}}' || '/', clipboard: null };
  var $ = function (id) { return document.getElementById(id); };

  function say(text, isError) { var s = $('status'); s.textContent = text || ''; s.className = isError ? 'err' : ''; }
  function join(folder, name) { return (folder === '/' ? '' : folder) + '/' + name; }
  function q(params) { return Object.keys(params).map(function (k) { return encodeURIComponent(k) + '=' + encodeURIComponent(params[k]); }).join('&'); }

  async function api(method, url, body, headers) {
    var res = await fetch(url, { method: method, body: body, headers: headers || {}, credentials: 'same-origin' });
    if (res.status === 401) { location.href = '/login?redirect=' + encodeURIComponent(location.pathname + location.search); throw new Error('Sign-in required'); }
    var data = {};
    try { data = await res.json(); } catch (e) { }
    if (!res.ok || data.success === false) throw new Error(data.message || ('HTTP ' + res.status));
    return data;
  }

  function crumbs() {
    var box = $('crumbs'); box.textContent = '';
    var parts = state.path.split('/').filter(Boolean), acc = '';
    var add = function (label, target) {
      var a = document.createElement('a'); a.textContent = label; a.onclick = function () { open(target); };
      box.appendChild(a); box.appendChild(document.createTextNode(' / '));
    };
    add('Home', '/');
    parts.forEach(function (p) { acc += '/' + p; add(p, acc); });
  }

  function row(item) {
    var tr = document.createElement('tr');
    var name = document.createElement('td'); name.className = 'name';
    var a = document.createElement('a');
    a.textContent = (item.isDirectory ? '\uD83D\uDCC1 ' : '\uD83D\uDCC4 ') + item.name;
    var path = item.relativePath;
    if (item.isDirectory) a.onclick = function () { open(path); };
    else a.href = '/api/download?' + q({ path: path });
    name.appendChild(a);
    var size = document.createElement('td'); size.textContent = item.isDirectory ? '' : item.formattedSize;
    var mod = document.createElement('td'); mod.textContent = new Date(item.modifiedAt).toLocaleString();
    var actions = document.createElement('td'); actions.className = 'actions';
    var btn = function (label, fn, cls) { var b = document.createElement('button'); b.type = 'button'; b.textContent = label; if (cls) b.className = cls; b.onclick = fn; actions.appendChild(b); };
    btn('Rename', function () { rename(path, item.name); });
    btn('Copy', function () { clip(path, false); });
    btn('Cut', function () { clip(path, true); });
    btn('Delete', function () { remove(path, item.name); }, 'danger');
    tr.appendChild(name); tr.appendChild(size); tr.appendChild(mod); tr.appendChild(actions);
    return tr;
  }

  function render(items) {
    var body = $('files'); body.textContent = '';
    items.sort(function (x, y) { return (y.isDirectory - x.isDirectory) || x.name.localeCompare(y.name); });
    items.forEach(function (i) { body.appendChild(row(i)); });
    if (!items.length) { var tr = document.createElement('tr'); var td = document.createElement('td'); td.colSpan = 4; td.textContent = 'This folder is empty.'; tr.appendChild(td); body.appendChild(tr); }
  }

  async function open(path) {
    state.path = path || '/';
    history.replaceState(null, '', '/?' + q({ path: state.path }));
    crumbs();
    try { var data = await api('GET', '/api/list?' + q({ path: state.path })); render(data.data || []); say(''); }
    catch (e) { say(e.message, true); }
  }

  async function uploadFiles(files) {
    if (!files || !files.length) return;
    var form = new FormData();
    for (var i = 0; i < files.length; i++) form.append('files', files[i], files[i].name);
    say('Uploading ' + files.length + ' file(s)...');
    try { var data = await api('POST', '/api/upload?' + q({ path: state.path }), form); say(data.message || 'Uploaded'); }
    catch (e) { say(e.message, true); }
    open(state.path);
  }

  async function rename(path, oldName) {
    var name = prompt('New name', oldName);
    if (!name || name === oldName) return;
    try { await api('POST', '/api/rename?' + q({ path: path, newName: name })); say('Renamed'); } catch (e) { say(e.message, true); }
    open(state.path);
  }

  async function remove(path, name) {
    if (!confirm('Delete "' + name + '"?')) return;
    try { var data = await api('POST', '/api/delete?' + q({ path: path })); say(data.message || 'Deleted'); } catch (e) { say(e.message, true); }
    open(state.path);
  }

  async function clip(path, cut) {
    try { await api('POST', '/api/' + (cut ? 'cut' : 'copy') + '?' + q({ path: path })); state.clipboard = path; $('paste').disabled = false; say((cut ? 'Cut: ' : 'Copied: ') + path); }
    catch (e) { say(e.message, true); }
  }

  $('paste').onclick = async function () {
    try { await api('POST', '/api/paste?' + q({ path: state.path })); say('Pasted'); } catch (e) { say(e.message, true); }
    open(state.path);
  };
  $('newFolder').onclick = async function () {
    var name = prompt('Folder name');
    if (!name) return;
    try { await api('POST', '/api/createfolder?' + q({ path: state.path, name: name })); } catch (e) { say(e.message, true); }
    open(state.path);
  };
  $('newFile').onclick = async function () {
    var name = prompt('File name', 'notes.txt');
    if (!name) return;
    try { await api('POST', '/api/file/save?' + q({ path: join(state.path, name) }), JSON.stringify({ content: '' }), { 'Content-Type': 'application/json' }); }
    catch (e) { say(e.message, true); }
    open(state.path);
  };
  $('upload').onchange = function () { uploadFiles(this.files); this.value = ''; };
  $('search').onkeydown = async function (e) {
    if (e.key !== 'Enter') return;
    var text = this.value.trim();
    if (!text) { open(state.path); return; }
    try { var data = await api('GET', '/api/fs/search?' + q({ q: text, path: state.path })); render(data.data || []); say((data.data || []).length + ' result(s)'); }
    catch (err) { say(err.message, true); }
  };
  $('logout').onclick = async function () {
    try { await api('POST', '/api/logout'); } catch (e) { }
    location.href = '/login';
  };
  document.addEventListener('dragover', function (e) { e.preventDefault(); document.body.classList.add('drop'); });
  document.addEventListener('dragleave', function () { document.body.classList.remove('drop'); });
  document.addEventListener('drop', function (e) { e.preventDefault(); document.body.classList.remove('drop'); uploadFiles(e.dataTransfer && e.dataTransfer.files); });

  api('GET', '/api/user/current').then(function (d) { if (d.data) $('user').textContent = d.data.username; }).catch(function () { });
  open(state.path);
})();
