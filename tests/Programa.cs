// Cada teste fala HTTP com o programa iniciado como o README manda (iniciar.sh), com HOME novo.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the program through iniciar.sh with a fresh temporary HOME and its own port. Iniciar learns
/// the page address from the "Tela: " line on stdout, and Dispose kills the process group.
/// </summary>
public sealed class Instancia : IDisposable
{
    /// <summary>
    /// Interlocked.Increment hands out ports starting at 8791, then 8792 and so on, so instances in
    /// one test run never share a port.
    /// </summary>
    static int proxima = 8790;
    public readonly string Home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    public string Dados { get { return Path.Combine(Home, ".local/share/ControleEscalasPro/dados"); } }
    public readonly HttpClient Http = new HttpClient();
    /// <summary>
    /// Four levels up from the test binary folder. This must resolve to the folder that holds
    /// iniciar.sh and src, since both are read from it.
    /// </summary>
    public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public string DadosIniciais;
    Process processo;

    public Instancia() { Directory.CreateDirectory(Home); }

    public Instancia Iniciar()
    {
        var porta = Interlocked.Increment(ref proxima);
        // Dispose signals the process group whose id is this process id. That relies on setsid
        // making the started script lead a new session, so the program it launches is killed with
        // it.
        var inicio = new ProcessStartInfo("setsid", Path.Combine(Raiz, "iniciar.sh"))
        { UseShellExecute = false, RedirectStandardOutput = true };
        inicio.EnvironmentVariables["HOME"] = Home;
        inicio.EnvironmentVariables["ESCALAS_PORTA"] = porta.ToString();
        processo = Process.Start(inicio);
        string linha;
        // Every line before the "Tela: " line is skipped. If stdout closes first, linha is null
        // and the assertion below fails the setup.
        while ((linha = processo.StandardOutput.ReadLine()) != null && !linha.StartsWith("Tela: ")) { }
        Assert.NotNull(linha);
        Http.BaseAddress = new Uri(linha.Substring(6));
        // Read as soon as the page address appears, so dados.json must already exist by then. The
        // first test compares it with src/vazio.json.
        DadosIniciais = File.ReadAllText(Path.Combine(Dados, "dados.json"));
        return this;
    }

    /// <summary>
    /// cabecalhos holds alternating names and values, for example "If-Match", tag. An odd count
    /// makes cabecalhos[i + 1] throw. The call blocks on Result.
    /// </summary>
    public HttpResponseMessage Pedir(string metodo, string caminho, string corpo = null, params string[] cabecalhos)
    {
        var pedido = new HttpRequestMessage(new HttpMethod(metodo), caminho);
        if (corpo != null) pedido.Content = new StringContent(corpo);
        for (int i = 0; i < cabecalhos.Length; i += 2)
            pedido.Headers.TryAddWithoutValidation(cabecalhos[i], cabecalhos[i + 1]);
        return Http.SendAsync(pedido).Result;
    }

    public void Dispose()
    {
        if (processo != null) Process.Start("kill", "-- -" + processo.Id).WaitForExit();
    }
}

public class ProgramaTestes : IClassFixture<Instancia>
{
    readonly Instancia p;
    /// <summary>
    /// IClassFixture shares one Instancia across every test in the class. Only the first
    /// constructor call, when BaseAddress is still null, starts the program, so later tests see the
    /// data changed by earlier ones.
    /// </summary>
    public ProgramaTestes(Instancia instancia) { p = instancia.Http.BaseAddress == null ? instancia.Iniciar() : instancia; }

    static string Texto(HttpResponseMessage r) { return r.Content.ReadAsStringAsync().Result; }
    static string Tipo(HttpResponseMessage r) { return r.Content.Headers.ContentType.MediaType; }

    [Fact]
    public void InicioServeATelaECriaOsDados()
    {
        Assert.Equal("text/html", Tipo(p.Pedir("GET", "/")));
        Assert.Equal("text/javascript", Tipo(p.Pedir("GET", "/tela.js")));
        Assert.Equal("image/x-icon", Tipo(p.Pedir("GET", "/icone.ico")));
        Assert.Equal(File.ReadAllText(Path.Combine(Instancia.Raiz, "src", "vazio.json")), p.DadosIniciais);
    }

    [Fact]
    public void DadosSalvosComEtiquetaECopiaDoDia()
    {
        var lido = p.Pedir("GET", "/dados");
        var antes = Texto(lido);
        // The ETag from GET is sent back as If-Match. After a save the tag changes, so reusing the
        // old tag must give 412, and only the new tag is accepted.
        var etiqueta = lido.Headers.ETag.Tag;
        var salvo = p.Pedir("PUT", "/dados", "{\"a\":1}", "If-Match", etiqueta);
        Assert.Equal(HttpStatusCode.NoContent, salvo.StatusCode);
        Assert.NotEqual(etiqueta, salvo.Headers.ETag.Tag);
        Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(p.Dados, "dados.json")));
        // The copy of the data from before the save is named by the local date, for example
        // dados-2024-03-05.json.
        Assert.Equal(antes, File.ReadAllText(Path.Combine(p.Dados, "copias", "dados-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json")));

        Assert.Equal(HttpStatusCode.PreconditionFailed, p.Pedir("PUT", "/dados", "{}", "If-Match", etiqueta).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, p.Pedir("PUT", "/dados", "[]", "If-Match", salvo.Headers.ETag.Tag).StatusCode);
    }

    [Fact]
    public void LicencaNoTesteNovo()
    {
        var l = Texto(p.Pedir("GET", "/licenca"));
        Assert.Contains("\"ok\":false", l);
        Assert.Contains("\"horas\":72", l);
        Assert.Contains("\"escalas\":6", l);
        // The code is three groups of four uppercase letters or digits joined by hyphens, such as
        // "AB12-CD34-EF56".
        Assert.Matches("\"codigo\":\"[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}\"", l);
    }

    [Fact]
    public void ChaveInvalidaRecusada()
    {
        // X-Escalas: 1 is sent on every write here. PedidosRecusados shows that a PUT without it
        // gets 403.
        var r = p.Pedir("PUT", "/licenca", "abc.def", "X-Escalas", "1");
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        Assert.Contains("não é válida", Texto(r));
    }

    [Fact]
    public void PdfDaFolha()
    {
        var r = p.Pedir("PUT", "/pdf", "<h1>Escala</h1>", "X-Escalas", "1");
        Assert.Equal("application/pdf", Tipo(r));
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(r.Content.ReadAsByteArrayAsync().Result, 0, 4));
    }

    HttpResponseMessage Comunicado(string pasta, string nome, string nova = "0")
    {
        // Folder and file names are percent-escaped because they carry non-ASCII text such as "ç",
        // which header values would not carry as is. X-Nova defaults to "0".
        return p.Pedir("PUT", "/comunicado", "docx", "X-Escalas", "1", "X-Pasta", Uri.EscapeDataString(pasta),
            "X-Nome", Uri.EscapeDataString(nome), "X-Formato", "word", "X-Nova", nova);
    }

    [Fact]
    public void ComunicadoGuardadoEmDownloads()
    {
        Assert.Equal(HttpStatusCode.NoContent, Comunicado("COMUNICADOS - Março", "Ana").StatusCode);
        var pasta = Path.Combine(p.Home, "Downloads", "COMUNICADOS - Março");
        Assert.Equal("docx", File.ReadAllText(Path.Combine(pasta, "Ana.docx")));
        Assert.Equal(HttpStatusCode.NoContent, p.Pedir("PUT", "/comunicados-fim", null, "X-Escalas", "1",
            "X-Pasta", Uri.EscapeDataString("COMUNICADOS - Março")).StatusCode);

        // Asking for a new folder when "COMUNICADOS - Março" already exists is expected to return
        // the escaped name "COMUNICADOS - Março (2)" in X-Pasta.
        var nova = Comunicado("COMUNICADOS - Março", "Ana", "1");
        Assert.Equal("COMUNICADOS - Março (2)", Uri.UnescapeDataString(nova.Headers.GetValues("X-Pasta").Single()));
        // A file name containing a slash and a folder name without the "COMUNICADOS" prefix are
        // both expected to fail with 500.
        Assert.Equal(HttpStatusCode.InternalServerError, Comunicado("COMUNICADOS - Março", "a/b").StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, Comunicado("Março", "Ana").StatusCode);
    }

    [Fact]
    public void ModeloGuardadoUmaVez()
    {
        Assert.Equal(HttpStatusCode.NoContent, p.Pedir("PUT", "/modelos/folha1.png", "png", "X-Escalas", "1").StatusCode);
        var lido = p.Pedir("GET", "/modelos/folha1.png");
        Assert.Equal("image/png", Tipo(lido));
        Assert.Equal("png", Texto(lido));
        // A model can be written only once. A second PUT to the same name gives 409 even with a
        // different body.
        Assert.Equal(HttpStatusCode.Conflict, p.Pedir("PUT", "/modelos/folha1.png", "x", "X-Escalas", "1").StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, p.Pedir("GET", "/modelos/outro.docx").StatusCode);
    }

    [Fact]
    public void PedidosRecusados()
    {
        Assert.Equal(HttpStatusCode.Forbidden, p.Pedir("PUT", "/pdf", "<p>x</p>").StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, p.Pedir("GET", "/nada.html").StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, p.Pedir("POST", "/dados", "{}").StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, p.Pedir("PUT", "/converter", "x", "X-Escalas", "1", "X-Tipo", "pdf").StatusCode);
    }

    [Fact]
    public void TesteAdulteradoNaoGrava()
    {
        // A separate instance, apart from the shared fixture, so the files written below exist
        // before startup. The same value goes into teste.txt and into Mono's registry file, and
        // the program must then report 0 hours and refuse to save with 403.
        using (var outra = new Instancia())
        {
            var base_ = Path.Combine(outra.Home, ".local/share/ControleEscalasPro");
            Directory.CreateDirectory(base_);
            File.WriteAllText(Path.Combine(base_, "teste.txt"), "1.2.0000000000000000");
            var registro = Path.Combine(outra.Home, ".mono/registry/CurrentUser/software/controleescalaspro");
            Directory.CreateDirectory(registro);
            File.WriteAllText(Path.Combine(registro, "values.xml"),
                "<values><value name=\"t\" type=\"string\">1.2.0000000000000000</value></values>");
            outra.Iniciar();
            Assert.Contains("\"horas\":0", Texto(outra.Pedir("GET", "/licenca")));
            var etiqueta = outra.Pedir("GET", "/dados").Headers.ETag.Tag;
            Assert.Equal(HttpStatusCode.Forbidden, outra.Pedir("PUT", "/dados", "{}", "If-Match", etiqueta).StatusCode);
        }
    }
}
