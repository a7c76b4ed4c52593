// a tela conversa só com o próprio programa, pelas rotas que ele atende
var etag = null, pastaAtual = null;
function $(id) { return document.getElementById(id); }
function avisar(texto) { $('aviso').textContent = texto; }

function pedir(metodo, caminho, corpo, cabecalhos) {
    cabecalhos = cabecalhos || {};
    if (metodo === 'PUT' && caminho !== '/dados') cabecalhos['X-Escalas'] = '1';
    return fetch(caminho, { method: metodo, body: corpo, headers: cabecalhos });
}

function baixar(blob, nome) {
    var a = document.createElement('a');
    a.href = URL.createObjectURL(blob); a.download = nome; a.click();
}

async function erro(r) { avisar(r.status === 403 ? 'O teste acabou: ative uma chave para gravar.' : await r.text() || 'Erro ' + r.status); }

async function licenca() {
    var l = await (await pedir('GET', '/licenca')).json();
    $('codigo').textContent = l.codigo;
    $('situacao').textContent = l.ok
        ? 'Licenciado para ' + l.empresa + (l.fim ? ' até ' + l.fim + ' (' + l.dias + ' dias)' : '')
        : (l.motivo ? 'Chave ' + l.motivo : 'Teste: ' + l.horas + ' horas restantes');
}

async function ler() {
    var r = await pedir('GET', '/dados');
    etag = r.headers.get('ETag');
    $('dados').value = await r.text();
}

function escapar(t) { return t.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;'); }

var acoes = {
    ativar: async function () {
        var r = await pedir('PUT', '/licenca', $('chave').value);
        if (r.status === 400) avisar(await r.text()); else if (r.ok) avisar('Chave ativada.'); else await erro(r);
        licenca();
    },
    comprar: async function () { var r = await pedir('PUT', '/comprar'); if (!r.ok) await erro(r); },
    ler: ler,
    salvar: async function () {
        var r = await pedir('PUT', '/dados', $('dados').value, { 'If-Match': etag });
        if (r.status === 204) { etag = r.headers.get('ETag'); avisar('Dados salvos.'); }
        else if (r.status === 412) avisar('Os dados mudaram em outro lugar: leia de novo.');
        else if (r.status === 400) avisar('Os dados precisam ser um objeto {…}.');
        else await erro(r);
    },
    pdf: async function () {
        var folha = '<!DOCTYPE html><meta charset="utf-8"><pre>' + escapar($('dados').value) + '</pre>';
        var r = await pedir('PUT', '/pdf', folha);
        if (r.ok) baixar(await r.blob(), 'escala.pdf'); else await erro(r);
    },
    converter: async function () {
        var f = $('antigo').files[0]; if (!f) return;
        var tipo = f.name.toLowerCase().endsWith('.xls') ? 'xls' : 'doc';
        var r = await pedir('PUT', '/converter', f, { 'X-Tipo': tipo });
        if (r.ok) baixar(await r.blob(), f.name.replace(/\.[^.]*$/, '') + '.' + tipo + 'x'); else await erro(r);
    },
    comunicado: async function () {
        var r = await pedir('PUT', '/comunicado', $('docx').files[0], {
            'X-Pasta': encodeURIComponent('COMUNICADOS - ' + $('pasta').value),
            'X-Nome': encodeURIComponent($('nome').value),
            'X-Formato': $('formato').value, 'X-Nova': $('nova').checked ? '1' : '0' });
        if (r.ok) { pastaAtual = r.headers.get('X-Pasta'); avisar('Salvo em ' + decodeURIComponent(pastaAtual)); }
        else await erro(r);
    },
    fim: async function () {
        var r = await pedir('PUT', '/comunicados-fim', null, { 'X-Pasta': pastaAtual || '' });
        if (!r.ok) await erro(r);
    },
    guardar: async function () {
        var r = await pedir('PUT', '/modelos/' + $('modelo').value + '.' + $('extensao').value, $('arqModelo').files[0]);
        if (r.status === 409) avisar('Já existe um modelo com esse nome.'); else if (r.ok) avisar('Modelo guardado.'); else await erro(r);
    },
    ver: async function () {
        var caminho = '/modelos/' + $('modelo').value + '.' + $('extensao').value;
        var r = await pedir('GET', caminho);
        if (r.status === 404) { avisar('Esse modelo não existe.'); return; }
        if (!r.ok) { await erro(r); return; }
        var item;
        if ($('extensao').value === 'png') { item = document.createElement('img'); item.src = caminho; }
        else { item = document.createElement('a'); item.href = caminho; item.download = $('modelo').value + '.docx'; item.textContent = 'Baixar modelo'; }
        $('mostra').replaceChildren(item);
    }
};

Object.keys(acoes).forEach(function (id) { $(id).addEventListener('click', acoes[id]); });
licenca(); ler();
