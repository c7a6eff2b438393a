/* TelleBex / Obmetra view: renders the build_ui of a Grasshopper document and sends every change back.
   Inbound:  window.updateFromGH(base64 of UTF-8 JSON), from the Eto web view and from the Web bridge.
   Outbound: window.send, sendUIState, sendAttrChange, sendLanguageChange, sendActivateLink, sendRangeUpdate.
   The defaults below post to the Eto web view (obmetra://message?...); the Web bridge script, which runs
   after this one, replaces them with WebSocket senders, so they are always called through window. */

// ---- Globals the C# hosts read or write (top-level on purpose) ----
var zone = readZone();                       // 'M' (index_main.html) or 'I' (index_info.html)
var themes = ['auto', 'light', 'dark'];      // index 1 is the fallback of the Eto theme sync
var icons = ['&#9680;', '&#9728;', '&#9790;'];
var thIdx = 0;
var currentLang = 'EN';

// ---- Page state ----
var ui = null;            // normalised build_ui
var models = {};          // id -> { m: element or toolbar item, tb: true for toolbar items }
var panes = {};           // tab name -> pane
var sections = {};        // card / sub-card header -> open
var activeTab = null;
var restored = false;     // saved state applied (first build_ui only)
var attrData = null;      // last attr_update
var attrCard = null;
var swatchCtx = null;

function readZone() {
  // The Web Runner opens one page twice, at #M and #I: there the address chooses the zone
  var z = /^#[MI]$/i.test(location.hash) ? location.hash.slice(1) : document.documentElement.getAttribute('data-zone') || '';
  return /^[MI]$/i.test(z) ? z.toUpperCase() : 'M';
}
function $(id) { return document.getElementById(id); }
function mk(tag, cls, txt) {
  var n = document.createElement(tag);
  if (cls) n.className = cls;
  if (txt != null) n.textContent = txt;
  return n;
}
function lc(s) { return String(s == null ? '' : s).replace(/\s+/g, ' ').trim().toLowerCase(); }
function truthy(v) { return v === true || lc(v) === 'true'; }
function lowerKeys(o) {
  var r = {};
  for (var k in (o || {})) r[lc(k)] = o[k];
  return r;
}

// ---- Outbound: Eto defaults (obmetra://message?query), replaced by the Web bridge ----
var owner = '';
var etoQueue = [];
var etoBusy = false;
function etoPost(query) {
  // One navigation at a time, a few ms apart, so a burst (press + release) is not collapsed
  etoQueue.push('obmetra://message?' + query + '&ownerId=' + encodeURIComponent(owner));
  if (!etoBusy) etoFlush();
}
function etoFlush() {
  var url = etoQueue.shift();
  etoBusy = !!url;
  if (url) { window.location.href = url; setTimeout(etoFlush, 15); }
}
function qp(key, val) { return val == null ? '' : '&' + key + '=' + encodeURIComponent(val); }

window.send = function (id, value) {
  etoPost('id=' + encodeURIComponent(id) + '&val=' + encodeURIComponent(JSON.stringify(value)));
};
window.sendUIState = function (z, tab, sectionsJson, zoom, theme, lang) {
  etoPost('type=save_ui_state' + qp('activeTab', tab) + qp('sections', sectionsJson) +
    qp('zoom', zoom) + qp('theme', theme) + qp('language', lang));
};
window.sendAttrChange = function (objId, key, attrVal) {
  // objId: the comma-joined ids as received (the C# splits them raw)
  etoPost('type=attr_change&objId=' + objId + qp('key', key) + qp('attrVal', attrVal));
};
window.sendLanguageChange = function (z, lang) { etoPost('type=language_change' + qp('language', lang)); };
window.sendActivateLink = function (target, deactivate) {
  etoPost('type=activate_link' + qp('linkTarget', target) + '&linkDeactivate=' + (deactivate ? 'true' : 'false'));
};
window.sendRangeUpdate = function (minId, minVal, maxId, maxVal) {
  etoPost('type=range_update&minId=' + encodeURIComponent(minId) + qp('minVal', String(minVal)) +
    '&maxId=' + encodeURIComponent(maxId) + qp('maxVal', String(maxVal)));
};
var etoSend = window.send;
function onWebBridge() { return window.send !== etoSend; }

function saveState(extra) {
  extra = extra || {};
  window.sendUIState(zone, activeTab, JSON.stringify(sections), extra.zoom, extra.theme, currentLang);
}
function fireLinks(map, key, deactivate) {
  var list = map && map[key];
  if (list) list.forEach(function (t) { window.sendActivateLink(t, !!deactivate); });
}
function elementUsed(m, deactivate) { if (ui) fireLinks(ui.links.elements, lc(m.id), deactivate); }

// ---- Inbound ----
function updateFromGH(b64) {
  var msg;
  try { msg = JSON.parse(decodeURIComponent(escape(atob(b64)))); } catch (e) { return; }
  hideStatus();
  var h = handlers[msg.cmd || msg.type];
  if (h) h(msg);
}
window.updateFromGH = updateFromGH;

var handlers = {
  build_ui: function (m) { ui = normBuild(m); owner = ui.owner; render(); },
  value_update: function (m) {
    if (m.owner && owner && m.owner !== owner) return;   // another component's values (v3.25)
    (m.updates || m.data || []).forEach(applyValue);
  },
  attr_update: function (m) { attrData = m; renderAttr(); },
  activate_link: function (m) { onLink(m.target, m.deactivate); },
  sync_theme: function (m) { setTheme(themes.indexOf(m.value), false); },
  sync_zoom: function (m) { setZoom(parseFloat(m.value), false); },
  sync_language: function (m) {
    currentLang = m.value || currentLang;
    applyRtlMode(); applyLanguage(); renderLangSelector();
  }
};

// Eto (cmd, ui, window), Web (type, elements, config) and Runner (type, c/t/a/tt...) name things differently
function normBuild(m) {
  var a = m.window || m.config || m.a || {};
  var L = m.links || {};
  var st = zone === 'I' ? (a.posI || a.zone_I || a.posw) : (a.posM || a.zone_M || a.posm);
  return {
    owner: m.owner || '',
    elements: m.ui || m.elements || m.c || [],
    toolbars: m.toolbars || m.t || [],
    cfg: a,
    state: st || {},
    attrCfg: (zone === 'I' ? (a.attrConfigI || a.cfgI) : (a.attrConfigM || a.attrConfig || a.cfgM)) || null,
    tooltips: lowerKeys(m.tooltips || m.tooltipData || m.tt),
    languages: m.languages || m.availableLanguages || m.avLangs || [],
    langData: lowerKeys(m.languageData || m.langData),
    links: {
      tabs: lowerKeys(L.tabs || L.tab), sections: lowerKeys(L.sections || L.section),
      elements: lowerKeys(L.elements || L.element), subcards: lowerKeys(L.subcards || L.subcard)
    },
    design: m.design || m.styles || m.ds || null
  };
}

// value_update entry: {id|key, val, zone} or a value list {id, options|all, selectedItems|selected, type}
function applyValue(u) {
  var id = u.id || u.key;
  var r = id && models[id];
  if (!r) return;   // not on this page (zone of non-live controls is not reliable: look up by id)
  var m = r.m;
  var opts = u.options || u.all;
  if (opts) {
    var sel = u.selectedItems || u.selected || [];
    m.options = opts; m.values = sel; m.val = sel[0] || '';
    if (u.type) m.type = u.type;
  } else if (m.type === 'embedded_table') m.tableBody = u.val;
  else m.val = u.val;
  refresh(id);
}

// ---- Language, tooltips, theme, zoom ----
function tr(s) {
  var d = ui && ui.langData[lc(s)];
  return (d && (d[currentLang] || d[currentLang.toLowerCase()])) || s;
}
function tip(name) {
  var t = ui && ui.tooltips[lc(name)];
  if (!t) return '';
  var s = t[currentLang] || t.EN;
  if (!s) for (var k in t) { s = t[k]; break; }
  return String(s || '').replace(/\*\*/g, '');
}
function setText(n, s) {
  n.textContent = '';
  String(s == null ? '' : s).split(/<br\s*\/?>|\r?\n/i).forEach(function (p, i) {
    if (i) n.appendChild(mk('br'));
    n.appendChild(document.createTextNode(p));
  });
}
function trNode(tag, cls, key) {
  var n = mk(tag, cls);
  if (key != null && key !== '') { n.setAttribute('data-tr', key); setText(n, tr(key)); }
  return n;
}
function applyLanguage(root) {
  root = root || document;
  root.querySelectorAll('[data-tr]').forEach(function (n) { setText(n, tr(n.getAttribute('data-tr'))); });
  root.querySelectorAll('[data-tip]').forEach(function (n) {
    var t = tip(n.getAttribute('data-tip'));
    if (t) n.title = t; else n.removeAttribute('title');
  });
}
function applyRtlMode() {
  var rtl = ['AR', 'HE', 'FA', 'UR', 'YI', 'PS', 'DV', 'KU'].indexOf(currentLang.toUpperCase().slice(0, 2)) >= 0;
  document.documentElement.dir = rtl ? 'rtl' : 'ltr';
  document.documentElement.lang = currentLang.toLowerCase();
}
function renderLangSelector() {
  var box = $('lang-selector');
  if (!box) return;
  box.textContent = '';
  var langs = ui ? ui.languages : [];
  if (langs.length < 2) return;
  var s = mk('select', 'lang-select');
  s.id = 'lang-select';
  langs.forEach(function (l) { s.appendChild(mk('option', null, l)); });
  s.value = currentLang;
  s.onchange = function () { setLanguage(s.value); };
  box.appendChild(s);
}
function setLanguage(lang) {
  currentLang = lang;
  applyRtlMode(); applyLanguage(); renderLangSelector();
  window.sendLanguageChange(zone, lang);
}
function setTheme(i, send) {
  thIdx = i >= 0 ? i % themes.length : 1;
  document.documentElement.setAttribute('data-theme', themes[thIdx]);
  var b = $('theme-toggle');
  if (b) b.innerHTML = icons[thIdx];
  if (send) saveState({ theme: themes[thIdx] });
}
function zoomNow() { return parseFloat(document.body.style.zoom) || 1; }
function setZoom(z, send) {
  if (!(z > 0)) return;
  z = Math.round(Math.min(3, Math.max(0.3, z)) * 100) / 100;
  document.body.style.zoom = String(z);
  if (send) saveState({ zoom: String(z) });
}
function hideStatus() { var s = $('status-msg'); if (s) s.style.display = 'none'; }

// ---- Render ----
function render() {
  var cfg = ui.cfg, st = ui.state;
  if (!restored) {
    restored = true;
    sections = Object.assign({}, st.sections || {});
    activeTab = st.activeTab || null;
    if (st.zoom > 0) setZoom(st.zoom, false);
    if (st.theme) setTheme(themes.indexOf(st.theme), false);
    var want = lc(st.language || currentLang);
    currentLang = ui.languages.filter(function (l) { return lc(l) === want; })[0] || ui.languages[0] || 'EN';
  }
  if (cfg.title && $('app-title')) $('app-title').textContent = cfg.title;
  if (cfg.subtitle != null && $('app-subtitle')) $('app-subtitle').textContent = cfg.subtitle;
  document.body.classList.toggle('side-tabs', !!cfg.sideTabs);

  models = {}; panes = {};
  var nav = $('tabs'), content = $('content');
  nav.textContent = ''; content.textContent = '';
  ui.elements.forEach(function (e) {
    if (!e || (e.zone || 'M').toUpperCase() !== zone) return;
    var tab = e.tab || 'Main';
    var pane = panes[tab];
    if (!pane) {
      pane = panes[tab] = mk('section', 'tab-pane');
      pane.setAttribute('data-tab', tab);
      pane.cards = {};
      content.appendChild(pane);
      var b = trNode('button', 'tab', tab);
      b.type = 'button';
      b.setAttribute('data-tab', tab);
      b.onclick = function () { showTab(tab, true); };
      nav.appendChild(b);
    }
    var box = getCard(pane, e.group || tab, e).body;
    if (e.subGroup) box = getSub(pane, e.group || tab, e.subGroup, e).body;
    models[e.id] = { m: e };
    pairRange(e, box);
    var n = renderEl(e, box);
    if (n) box.appendChild(n);
  });
  nav.hidden = nav.children.length < 2;
  renderToolbars();
  if (!panes[activeTab]) activeTab = Object.keys(panes)[0] || null;
  renderAttr();
  showTab(activeTab, false);
  renderLangSelector();
  applyRtlMode();
  applyLanguage();
}

function details(cls, key, open, onToggle) {
  var d = mk('details', cls);
  d.appendChild(trNode('summary', null, key));
  var body = mk('div', cls.split(' ')[0] + '-body');
  d.appendChild(body);
  d.open = open;
  sections[key] = open;
  d.addEventListener('toggle', function () {
    if (sections[key] === d.open) return;   // set by render, not by the user
    sections[key] = d.open;
    if (!d.fromLink) onToggle(d.open);
    d.fromLink = false;
    saveState();
  });
  d.body = body;
  return d;
}
function getCard(pane, name, e) {
  var c = pane.cards[name];
  if (!c) {
    var tab = pane.getAttribute('data-tab');
    var open = name in sections ? sections[name] : !!e.startOpen;
    c = pane.cards[name] = details('card', name, open, function (o) { fireLinks(ui.links.sections, lc(name), !o); });
    c.setAttribute('data-group', name);
    c.setAttribute('data-tab', tab);
    c.subs = {};
    if (e.isFlat) c.classList.add('flat');
    pane.appendChild(c);
  }
  return c;
}
function getSub(pane, group, name, e) {
  var c = pane.cards[group], s = c.subs[name];
  if (!s) {
    var key = lc(pane.getAttribute('data-tab')) + '|' + lc(group) + '/' + lc(name);
    s = c.subs[name] = details('subcard', name, name in sections ? sections[name] : !!e.subGroupStartOpen,
      function (o) { fireLinks(ui.links.subcards, key, !o); });
    s.setAttribute('data-subgroup', name);
    c.body.appendChild(s);
  }
  return s;
}
function showTab(tab, user) {
  var old = activeTab;
  activeTab = tab;
  for (var t in panes) panes[t].hidden = t !== tab;
  document.querySelectorAll('.tab').forEach(function (b) { b.classList.toggle('active', b.getAttribute('data-tab') === tab); });
  document.querySelectorAll('.toolbar[data-tab]').forEach(function (b) { b.hidden = lc(b.getAttribute('data-tab')) !== lc(tab); });
  placeAttr();
  if (user && old !== tab) {
    if (old) fireLinks(ui.links.tabs, lc(old), true);
    fireLinks(ui.links.tabs, lc(tab), false);
    saveState();
  }
}

// A [RANGE] slider pairs with the next [RANGE] slider of the same card: first is min, second max
function pairRange(e, box) {
  if (!/^slider/.test(e.type) || !(e.sliderTags && e.sliderTags.isRange)) return;
  if (box.rangeMin) { e.rangeMin = box.rangeMin.id; box.rangeMin.rangeMax = e.id; box.rangeMin = null; }
  else box.rangeMin = e;
}

function wrap(e, withLabel) {
  var w = mk('div', 'el el-' + e.type);
  w.setAttribute('data-id', e.id);
  w.setAttribute('data-type', e.type);
  if (e.name) w.setAttribute('data-tip', e.name);
  if (withLabel && e.name) w.appendChild(trNode('span', 'label', e.name));
  return w;
}
function input(type, cls) { var i = mk('input', cls); i.type = type; return i; }

function renderEl(e, box) {
  var t = e.type, w;
  if (t === 'sections_config' || t === 'virtual_card') return null;   // the card title only
  if (/^slider/.test(t)) return slider(e);
  if (t === 'button' || t === 'grid_button' || (e.isMomentary && /toggle|checkbox|switch|radio/.test(t))) {
    w = wrap(e, false);
    var b = trNode('button', 'btn', e.name);
    b.type = 'button';
    pressable(b, e);
    w.appendChild(b);
    return w;
  }
  if (/^(checkbox|toggle|grid_toggle|switch|radio)$/.test(t)) return check(e);
  if (t === 'grid_dropdown') { w = menu(e); w.classList.add('el', 'el-grid_dropdown'); return w; }
  if (t === 'color') {
    w = wrap(e, true);
    var c = input('color');
    c.value = toHex(e.val);
    c.onchange = function () { e.val = c.value; window.send(e.id, c.value); };
    w.appendChild(c);
    return w;
  }
  if (t === 'textinput') {
    w = wrap(e, true);
    var ta = mk('textarea');
    ta.rows = e.textRows || 2;
    ta.value = String(e.val == null ? '' : e.val).replace(/<br\s*\/?>/gi, '\n');
    ta.onchange = function () { e.val = ta.value; window.send(e.id, ta.value); };
    w.appendChild(ta);
    return w;
  }
  if (t === 'dropdown' || t === 'cycle') {
    w = wrap(e, true);
    var s = mk('select');
    (e.options || []).forEach(function (o) { var op = trNode('option', null, o); op.value = o; s.appendChild(op); });
    s.value = (e.values && e.values[0]) || e.val || '';
    s.onchange = function () { e.val = s.value; e.values = [s.value]; window.send(e.id, s.value); };
    w.appendChild(s);
    return w;
  }
  if (t === 'multiselect') {
    w = wrap(e, true);
    var list = mk('div', 'multi'), vals = e.values || [];
    (e.options || []).forEach(function (o) {
      var l = mk('label', 'check'), cb = input('checkbox');
      cb.value = o;
      cb.checked = vals.indexOf(o) >= 0;
      cb.onchange = function () {
        e.values = Array.prototype.map.call(list.querySelectorAll('input:checked'), function (x) { return x.value; });
        window.send(e.id, e.values);
      };
      l.appendChild(cb); l.appendChild(trNode('span', null, o));
      list.appendChild(l);
    });
    w.appendChild(list);
    return w;
  }
  if (t === 'divider') {
    w = wrap(e, false);
    w.appendChild(mk('hr'));
    if (e.name) w.appendChild(trNode('span', 'label', e.name));
    return w;
  }
  if (t === 'embedded_table') {
    w = wrap(e, true);
    w.appendChild(table(String(e.tableBody || '').split(/\r?\n/), e.tableHeader));
    return w;
  }
  if (t === 'table_column') {
    // Neighbouring columns of one [TABLE::n] share a row
    w = wrap(e, false);
    w.appendChild(table([e.name].concat(String(e.val || '').split(/\r?\n|<br\s*\/?>/i)), true));
    if (!box) return w;
    var row = box.lastElementChild;
    if (!row || !row.classList.contains('table-cols')) { row = mk('div', 'table-cols'); box.appendChild(row); }
    row.appendChild(w);
    return null;
  }
  if (t === 'gradient') {
    w = wrap(e, true);
    var g = mk('div', 'gradient');
    g.style.background = 'linear-gradient(to right, ' + e.val + ')';
    w.appendChild(g);
    return w;
  }
  // text, h1, h2, h3, legend, scribble, colorswatch and anything unknown: show the value
  w = wrap(e, false);
  var tag = /^h[123]$/.test(t) ? t : 'div';
  var v = e.val == null || e.val === '' ? e.name : e.val;
  var n = trNode(tag, 'text', typeof v === 'string' ? v : String(v == null ? '' : v));
  if (t === 'colorswatch') {
    var sw = mk('span', 'swatch');
    sw.style.background = e.val;
    w.appendChild(sw);
  }
  if (e.isBold) n.style.fontWeight = 'bold';
  w.appendChild(n);
  return w;
}

function slider(e) {
  var w = wrap(e, true), row = mk('div', 'slider-row');
  var dec = e.decimals || 0, r = input('range'), nb = input('number', 'num');
  r.min = nb.min = e.min; r.max = nb.max = e.max;
  r.step = nb.step = Math.pow(10, -dec);
  r.value = e.val; nb.value = Number(e.val).toFixed(dec);
  r.oninput = function () { nb.value = Number(r.value).toFixed(dec); };
  function commit(v) {
    v = Math.min(Number(e.max), Math.max(Number(e.min), Number(v)));
    if (isNaN(v)) v = Number(e.val);
    v = Number(v.toFixed(dec));
    e.val = v; r.value = v; nb.value = v.toFixed(dec);
    var lo = e.rangeMax ? e : e.rangeMin && models[e.rangeMin] && models[e.rangeMin].m;
    var hi = e.rangeMax ? models[e.rangeMax] && models[e.rangeMax].m : e.rangeMin ? e : null;
    if (lo && hi) window.sendRangeUpdate(lo.id, Number(lo.val), hi.id, Number(hi.val));
    else window.send(e.id, v);
  }
  r.onchange = function () { commit(r.value); };
  nb.onchange = function () { commit(nb.value); };
  row.appendChild(r); row.appendChild(nb);
  w.appendChild(row);
  return w;
}

function check(e) {
  var w = wrap(e, false), l = mk('label', 'check');
  var radio = e.type === 'radio' || e.switchGroupRadio;
  var i = input(radio ? 'radio' : 'checkbox');
  if (radio) i.name = 'radio-' + (e.toolbarGroupId || e.group);
  i.checked = truthy(e.val);
  i.onchange = function () {
    if (radio) for (var id in models) {   // the C# turns the siblings off; mirror it here
      var o = models[id].m;
      if (o !== e && o.toolbarGroupId && o.toolbarGroupId === e.toolbarGroupId) o.val = false;
    }
    e.val = i.checked;
    window.send(e.id, i.checked);
    elementUsed(e, !i.checked);
  };
  l.appendChild(i);
  l.appendChild(trNode('span', null, e.switchLabel || e.name));
  w.appendChild(l);
  return w;
}

// Button: true on press, false on release
function pressable(b, m) {
  var down = false;
  function set(v) {
    if (v === down) return;
    down = v;
    b.classList.toggle('pressed', v);
    window.send(m.id, v);
    if (v) elementUsed(m, false);
  }
  b.addEventListener('pointerdown', function (ev) { if (ev.button === 0) set(true); });
  ['pointerup', 'pointerleave', 'pointercancel', 'blur'].forEach(function (t) { b.addEventListener(t, function () { set(false); }); });
  b.addEventListener('keydown', function (ev) {
    if ((ev.key === ' ' || ev.key === 'Enter') && !ev.repeat) { ev.preventDefault(); set(true); }
  });
  b.addEventListener('keyup', function (ev) { if (ev.key === ' ' || ev.key === 'Enter') set(false); });
}

function table(lines, header) {
  var tb = mk('table', 'table');
  lines.forEach(function (line, i) {
    if (line === '' && i === lines.length - 1) return;
    var tr = mk('tr');
    line.split(line.indexOf('|') >= 0 ? '|' : ',').forEach(function (cell) {
      tr.appendChild(trNode(header && i === 0 ? 'th' : 'td', null, cell.trim()));
    });
    tb.appendChild(tr);
  });
  return tb;
}

function toHex(v) {
  if (!swatchCtx) swatchCtx = document.createElement('canvas').getContext('2d');
  swatchCtx.fillStyle = '#000000';
  swatchCtx.fillStyle = String(v || '');
  var c = swatchCtx.fillStyle;
  return /^#[0-9a-f]{6}$/i.test(c) ? c.toLowerCase() : '#000000';
}

// ---- Toolbars ----
function renderToolbars() {
  ['top', 'left', 'right', 'bottom', 'menu'].forEach(function (p) { var s = $('tb-' + p); if (s) s.textContent = ''; });
  ui.toolbars.filter(function (t) { return t && (t.zone || 'M').toUpperCase() === zone; })
    .sort(function (a, b) { return (a.order - b.order) || (a.subOrder - b.subOrder); })
    .forEach(function (tb) {
      (tb.positions && tb.positions.length ? tb.positions : ['TOP']).forEach(function (p) {
        var slot = $('tb-' + String(p).toLowerCase());
        if (!slot) return;
        var bar = mk('div', 'toolbar');
        if (tb.name) bar.setAttribute('data-toolbar', tb.name);
        if (tb.tab) bar.setAttribute('data-tab', tb.tab);
        (tb.items || []).forEach(function (it) { if (it) { it.momentary = tb.isMomentary; bar.appendChild(tbItem(it)); } });
        slot.appendChild(bar);
      });
    });
}
function tbItem(it) {
  models[it.id] = { m: it, tb: true };
  if (it.menu && it.menu.length) return menu(it);
  var b = trNode('button', 'tb-item', it.name);
  b.type = 'button';
  b.setAttribute('data-id', it.id);
  b.setAttribute('data-type', it.type);
  b.setAttribute('data-tip', it.name || '');
  if (it.type === 'toolbar_toggle' && !it.momentary) {
    b.setAttribute('aria-pressed', String(truthy(it.val)));
    b.onclick = function () {
      it.val = !truthy(it.val);
      b.setAttribute('aria-pressed', String(it.val));
      window.send(it.id, it.val);
      elementUsed(it, !it.val);
    };
  } else pressable(b, it);
  return b;
}
// Flyout: the head opens the list; its items are the controls
function menu(m) {
  var d = mk('details', 'menu');
  d.setAttribute('data-id', m.id);
  d.setAttribute('data-type', m.type);
  d.setAttribute('data-tip', m.name || '');
  d.appendChild(trNode('summary', 'tb-item', m.name));
  var list = mk('div', 'menu-list');
  (m.menu || []).forEach(function (c) { if (c) { c.momentary = m.momentary; list.appendChild(tbItem(c)); } });
  d.appendChild(list);
  return d;
}

// Re-render the nodes of one control after a value change from Grasshopper
function refresh(id) {
  var r = models[id];
  document.querySelectorAll('[data-id="' + CSS.escape(id) + '"]').forEach(function (n) {
    var a = document.activeElement;
    if (a && a !== document.body && n.contains(a) && /INPUT|TEXTAREA|SELECT/.test(a.tagName)) return;   // being edited
    var nn = r.tb ? tbItem(r.m) : renderEl(r.m, null);
    if (!nn) return;
    n.replaceWith(nn);
    applyLanguage(nn.parentNode || nn);
  });
}

// ---- Attribute editor (Rhino user text of the selection) ----
function renderAttr() {
  var c = ui && ui.attrCfg;
  if (attrCard) attrCard.remove();
  attrCard = null;
  if (!c || c.enabled === false) return;
  var d = details('card attr-card', 'Attributes', 'Attributes' in sections ? sections.Attributes : true, function () {});
  d.setAttribute('data-group', '__attr__');
  var a = attrData || {}, body = d.body, ids = a.objectIds;
  attrCard = d;
  placeAttr();
  if (!ids) { body.appendChild(trNode('div', 'attr-empty', 'No selection')); return; }
  body.appendChild(mk('div', 'attr-name', (a.objectName || '') + (a.selectionCount > 1 ? ' (' + a.selectionCount + ')' : '')));
  var layers = (a.availableLayers || []).slice(), layer = a.layerName || a.layer || '';
  if (layers.indexOf(layer) < 0) layers.unshift(layer);
  var ls = mk('select');
  layers.forEach(function (l) { ls.appendChild(mk('option', null, l)); });
  ls.value = layer;
  ls.onchange = function () { window.sendAttrChange(ids, '__layer__', ls.value); };
  attrRow(body, 'Layer', ls);
  var opts = lowerKeys(c.options);
  (a.attrs || a.attributes || []).forEach(function (at) {
    var ctl, o = opts[lc(at.key)];
    if (o && o.length) {
      ctl = mk('select');
      if (at.mixed) ctl.appendChild(mk('option', null, '(mixed)'));
      o.forEach(function (x) { var op = mk('option', null, x.label || x.value); op.value = x.value; ctl.appendChild(op); });
      ctl.value = at.mixed ? '(mixed)' : at.val;
      ctl.onchange = function () { window.sendAttrChange(ids, at.key, ctl.value); };
    } else if (at.type === 'bool') {
      ctl = input('checkbox');
      ctl.checked = !at.mixed && truthy(at.val);
      ctl.indeterminate = !!at.mixed;
      ctl.onchange = function () {
        var s = ctl.checked ? 'true' : 'false';
        if (/^[TF]/.test(at.val)) s = ctl.checked ? 'True' : 'False';   // keep the stored casing
        window.sendAttrChange(ids, at.key, s);
      };
    } else {
      ctl = input(at.type === 'number' ? 'number' : 'text');
      if (at.type === 'number') ctl.step = 'any';
      if (at.mixed) ctl.placeholder = '(mixed)'; else ctl.value = at.val;
      ctl.onchange = function () { window.sendAttrChange(ids, at.key, ctl.value); };
    }
    ctl.setAttribute('data-attr', at.key);
    attrRow(body, at.key, ctl);
  });
  applyLanguage(d);
}
function attrRow(body, key, ctl) {
  var row = mk('label', 'attr-row');
  row.appendChild(trNode('span', 'label', key));
  row.appendChild(ctl);
  body.appendChild(row);
}
// Position: first / last card of the shown tab, or top / bottom of the panel
function placeAttr() {
  if (!attrCard) return;
  var pos = lc(ui.attrCfg.position) || 'first', pane = panes[activeTab], main = $('main');
  if (pos === 'top') main.insertBefore(attrCard, main.firstChild);
  else if (pos === 'bottom' || !pane) main.appendChild(attrCard);
  else if (pos === 'last') pane.appendChild(attrCard);
  else pane.insertBefore(attrCard, pane.firstChild);
}

// ---- activate_link: the Info page opens (or closes) the linked card or tab ----
function onLink(target, deactivate) {
  if (zone !== 'I' || !target || !ui) return;
  var t = lc(String(target).replace(/^>\s*TAB\s*:?/i, ''));
  var isTab = /^>\s*TAB/i.test(target);
  var card = null;
  if (!isTab) document.querySelectorAll('#content [data-group], #content [data-subgroup]').forEach(function (c) {
    if (!card && lc(c.getAttribute('data-group') || c.getAttribute('data-subgroup')) === t) card = c;
  });
  if (card) {
    var parent = card.parentNode.closest('details.card');
    if (!deactivate) showTab(card.closest('.tab-pane').getAttribute('data-tab'), false);
    if (!deactivate && parent && !parent.open) { parent.fromLink = true; parent.open = true; }
    if (card.open !== !deactivate) { card.fromLink = true; card.open = !deactivate; }
    if (!deactivate && card.scrollIntoView) card.scrollIntoView({ block: 'nearest' });
    return;
  }
  for (var p in panes) if (lc(p) === t && !deactivate) showTab(p, false);
}

// ---- Start ----
(function start() {
  setTheme(thIdx, false);
  var on = function (id, f) { var b = $(id); if (b) b.onclick = f; };
  on('theme-toggle', function () { setTheme(thIdx + 1, true); });
  on('zoom-in', function () { setZoom(zoomNow() + 0.1, true); });
  on('zoom-out', function () { setZoom(zoomNow() - 0.1, true); });
  // The Web bridge runs after this script and hides the status when its socket opens
  document.addEventListener('DOMContentLoaded', function () { if (!onWebBridge()) hideStatus(); });
})();
