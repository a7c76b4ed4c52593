/*
 * Inbound header lookups ignore letter case, but reply headers in Saida are compared exactly, so
 * names differing only in case stay separate entries.
 */
using System;
using System.Collections.Generic;

class Pedido
{
    public string Metodo;                 // GET, POST, ...
    public string Caminho;
    public string Tipo;                   // Content-Type da resposta
    public byte[] Corpo;                  // corpo bruto

    public string Cabecalho(string nome)
    {
        string v;
        // Returns null for an absent header; a null name throws.
        return Entrada.TryGetValue(nome, out v) ? v : null;
    }

    // cabecalhos que vieram na requisicao, sem distinguir maiusculas de minusculas
    public Dictionary<string, string> Entrada =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> Saida = new Dictionary<string, string>();
    /// <summary>
    /// Stays 200 unless changed.
    /// </summary>
    public int Status = 200;
    public string Politica = "default-src 'self'; img-src 'self' data:; frame-ancestors 'none'";
}
