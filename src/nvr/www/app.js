// A tela só chama a API: tudo o que ela faz, um plugin também consegue fazer.
const $ = s => document.querySelector(s);

// Um elemento com texto (nunca HTML: nome de câmera vem de quem a cadastrou).
function el(tag, texto, props = {}) {
  const e = Object.assign(document.createElement(tag), props);
  if (texto !== undefined) e.textContent = texto;
  return e;
}

async function api(caminho, corpo, metodo) {
  const opcoes = { method: metodo || (corpo ? 'POST' : 'GET') };
  if (corpo) {
    opcoes.headers = { 'Content-Type': 'application/json' };
    opcoes.body = JSON.stringify(corpo);
  }
  const r = await fetch(caminho, opcoes);
  if (r.status === 401) { entrada(); throw new Error('entre primeiro'); }
  const dados = (r.headers.get('content-type') || '').includes('json') ? await r.json() : null;
  if (!r.ok) throw new Error((dados && dados.erro) || `erro ${r.status}`);
  return dados;
}

// Erros de qualquer botão aparecem no alto da tela.
function tentar(f) {
  return async (...args) => {
    $('#erro').textContent = '';
    try { await f(...args); } catch (e) { $('#erro').textContent = e.message; }
  };
}

// --- entrada ---------------------------------------------------------------

async function entrada() {
  $('#painel').hidden = true;
  $('#entrada').hidden = false;
  const { criando } = await (await fetch('/api/porta')).json();
  $('#entrada-texto').textContent = criando ? 'Crie a senha (ao menos 6 caracteres).' : 'Digite a senha.';
  $('#entrar').textContent = criando ? 'Criar senha' : 'Entrar';
}

$('#form-entrada').onsubmit = async e => {
  e.preventDefault();
  const r = await fetch('/api/porta', {
    method: 'POST', headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify({ valor: $('#senha-entrada').value }),
  });
  const d = await r.json();
  if (!r.ok) { $('#erro-entrada').textContent = d.erro; return; }
  document.cookie = `britelio=${encodeURIComponent(d.token)}; path=/; max-age=${30 * 24 * 3600}`;
  $('#senha-entrada').value = $('#erro-entrada').textContent = '';
  painel();
};

function painel() {
  $('#entrada').hidden = true;
  $('#painel').hidden = false;
  abrir('estado');
}

// --- abas ------------------------------------------------------------------

const abas = {
  estado: carregarEstado,
  cameras: carregarCameras,
  vivo: () => encherCameras('#vivo-camera'),
  gravacoes: () => encherCameras('#grav-camera'),
};

function abrir(aba) {
  document.querySelectorAll('.aba').forEach(s => { s.hidden = s.id !== aba; });
  if (aba !== 'vivo') pararAoVivo();
  tentar(abas[aba])();
}
document.querySelectorAll('nav button').forEach(b => { b.onclick = () => abrir(b.dataset.aba); });

// --- estado ----------------------------------------------------------------

async function carregarEstado() {
  const e = await api('/api/estado');
  $('#sem-ffmpeg').hidden = !!e.ffmpeg;
  const linhas = [
    ['FFmpeg', e.ffmpeg || 'não encontrado'],
    ['Câmeras', `${e.cameras} (${e.gravando} gravando)`],
    ['Usado', `${e.usadoGb} GB`],
    ['Livre no disco', e.livreGb < 0 ? 'desconhecido' : `${e.livreGb} GB`],
    ['Limite', e.limiteGb === '0' ? 'sem limite' : `${e.limiteGb} GB`],
    ['Plano', e.plano],
    ['Pasta', e.pasta],
  ];
  $('#numeros').replaceChildren(...linhas.flatMap(([n, v]) => [el('dt', n), el('dd', v)]));
  const f = $('#form-config');
  f.disco_limite_gb.value = e.limiteGb;
  f.plano.value = e.plano;
}

$('#form-config').onsubmit = tentar(async e => {
  e.preventDefault();
  for (const campo of e.target.querySelectorAll('input'))
    if (campo.value !== '') await api('/api/config', { chave: campo.name, valor: campo.value });
  await carregarEstado();
});

// --- câmeras ---------------------------------------------------------------

const hora = t => t ? t.replace('T', ' ') : '—';

async function carregarCameras() {
  const cameras = await api('/api/cameras');
  $('#lista-cameras').replaceChildren(...cameras.map(c => {
    const editar = el('button', 'Editar', { onclick: () => editarCamera(c) });
    const apagar = el('button', 'Apagar', { onclick: tentar(() => apagarCamera(c)) });
    const tr = el('tr');
    tr.append(el('td', c.nome), el('td', c.ip), el('td', c.gravando ? 'sim' : 'não'),
      el('td', c.trechos ? `${hora(c.comeca)} a ${hora(c.termina)}` : '—'),
      el('td', c.trechos), el('td', c.usadoGb), el('td'));
    tr.lastChild.append(editar, ' ', apagar);
    return tr;
  }));
}

$('#form-nova').onsubmit = tentar(async e => {
  e.preventDefault();
  const f = e.target;
  await api('/api/cameras', { nome: f.nome.value, rtsp: f.rtsp.value, usuario: f.usuario.value, senha: f.senha.value });
  f.reset();
  await carregarCameras();
});

function editarCamera(c) {
  const f = $('#form-editar');
  f.camera.value = c.id;
  f.nome.value = c.nome;
  f.gravando.checked = c.gravando;
  f.rtsp.value = '';
  f.hidden = false;
}

$('#form-editar').onsubmit = tentar(async e => {
  e.preventDefault();
  const f = e.target;
  await api(`/api/cameras/${f.camera.value}`, { nome: f.nome.value, gravando: f.gravando.checked, rtsp: f.rtsp.value });
  f.hidden = true;
  await carregarCameras();
});
$('#cancelar-edicao').onclick = () => { $('#form-editar').hidden = true; };

async function apagarCamera(c) {
  if (!confirm(`Apagar a câmera ${c.nome}?`)) return;
  const video = confirm('Apagar também os vídeos gravados dela?\nOK apaga os vídeos; Cancelar os deixa no disco.');
  await api(`/api/cameras/${c.id}?apagarVideo=${video}`, undefined, 'DELETE');
  await carregarCameras();
}

async function encherCameras(seletor) {
  const s = $(seletor);
  const antes = s.value;
  const cameras = await api('/api/cameras');
  s.replaceChildren(...cameras.map(c => el('option', c.nome, { value: c.id })));
  if (cameras.some(c => String(c.id) === antes)) s.value = antes;
}

// --- ao vivo ---------------------------------------------------------------

let hls = null;

function pararAoVivo() {
  if (hls) { hls.destroy(); hls = null; }
  $('#vivo-video').removeAttribute('src');
}

$('#assistir').onclick = tentar(async () => {
  const id = $('#vivo-camera').value;
  if (!id) return;
  pararAoVivo();
  const msg = $('#vivo-msg');
  msg.textContent = 'Abrindo a câmera…';
  const fonte = `/aovivo/${id}/stream.m3u8`;
  // pedir o índice é o que liga a câmera; se não abrir, a resposta diz
  try { await api(fonte); } catch (e) { msg.textContent = e.message; return; }
  msg.textContent = '';
  const video = $('#vivo-video');
  if (window.Hls && Hls.isSupported()) {
    hls = new Hls();
    hls.on(Hls.Events.ERROR, (_, d) => { if (d.fatal) msg.textContent = 'não consegui abrir esta câmera'; });
    hls.loadSource(fonte);
    hls.attachMedia(video);
  } else if (video.canPlayType('application/vnd.apple.mpegurl')) {
    video.src = fonte;
  } else {
    msg.textContent = 'este navegador não toca HLS';
  }
});

// --- gravações -------------------------------------------------------------

$('#grav-dia').value = new Date(Date.now() - new Date().getTimezoneOffset() * 60000).toISOString().slice(0, 10);

$('#ver').onclick = tentar(async () => {
  const id = $('#grav-camera').value;
  const dia = $('#grav-dia').value;
  if (!id || !dia) return;
  const amanha = new Date(Date.parse(dia) + 864e5).toISOString().slice(0, 10);
  const intervalo = `de=${dia}T00:00:00&ate=${amanha}T00:00:00`;

  const trechos = await api(`/api/cameras/${id}/trechos?${intervalo}`);
  $('#lista-trechos').replaceChildren(...trechos.map(t => {
    const li = el('li', `${hora(t.comeca)} — ${t.segundos} s `);
    const url = `/video/${id}/${t.id}`;
    li.append(el('button', 'Tocar', { onclick: () => { const v = $('#grav-video'); v.src = url; v.play(); } }),
      ' ', el('a', 'Baixar', { href: url, download: `${t.comeca.replace(/:/g, '-')}.mp4` }));
    return li;
  }));
  if (!trechos.length) $('#lista-trechos').append(el('li', 'Nada gravado neste dia.'));

  const eventos = await api(`/api/cameras/${id}/eventos?${intervalo}`);
  $('#lista-eventos').replaceChildren(...eventos.map(e =>
    el('li', `${hora(e.quando)}${e.ate ? ' a ' + hora(e.ate) : ''} — ${e.tipo}`)));
  if (!eventos.length) $('#lista-eventos').append(el('li', 'Nenhum evento neste dia.'));
});

// Quem já tem o cookie vai direto; sem ele, o 401 do estado traz a entrada.
painel();
