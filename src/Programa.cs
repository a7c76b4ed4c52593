/*
 * Serves an embedded web screen from resources through WebView2 and answers that screen's requests
 * locally, inside the program. Every request under Url is caught by Pediu and copied into a
 * Pedido. Atender then handles it on a pool thread, sending it by method and path to data saving,
 * licence checks, PDF printing, Word or Excel conversion, notices or resource files. The reply is
 * handed back on the window thread. Shared state is guarded by separate locks: Trava for the data
 * file, TravaChave for the key file, TravaTeste for the trial marks, TravaPdf for the page being
 * printed and TravaWord for the single Word instance. A background thread renews a timed key
 * online, and at exit Main waits up to 30 seconds for running requests before closing Word.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

/// <summary>
/// Faz a Escala: a tela é HTML guardado dentro do programa e mostrado num WebView2. Esta casca entrega
/// os arquivos da tela, guarda os dados em disco, gera PDF, conversa com o Word e o Excel e cuida da licença.
/// </summary>
static class Programa
{
    // a tela não tem endereço na internet: é o HTML guardado dentro do programa e aberto sem sair do computador
    const string Url = "https://escalas.example/";

    /// <summary>
    /// Per-user folder that holds the data, the browser profile, the key files and the trial file.
    /// </summary>
    static readonly string Base = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ControleEscalasPro");
    static readonly string Pasta = Path.Combine(Base, "dados");
    /// <summary>
    /// The single JSON data file; on first run it is created from the embedded "vazio.json".
    /// </summary>
    static readonly string Arquivo = Path.Combine(Pasta, "dados.json");
    /// <summary>
    /// Serializes every read and replace of Arquivo, so an ETag computed on read matches the bytes
    /// returned and a save's check-then-replace is not interleaved with another request.
    /// </summary>
    static readonly object Trava = new object();

    static readonly string Downloads = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    /// <summary>
    /// UTC time of the last successful online confirmation; MinValue means never, which makes
    /// Licenca check a timed key against the trial clock. Renovar and Ativar write it from
    /// different threads.
    /// </summary>
    static DateTime confirmada;

    /// <summary>
    /// Base address of the licence service: "situacao" is posted for renewal and "comprar" opens
    /// the purchase page.
    /// </summary>
    const string Site = "https://licenca.example/";
    const string ChaveTeste = @"Software\ControleEscalasPro";

    static readonly string ArquivoChave = Path.Combine(Base, "licenca.txt");
    /// <summary>
    /// Copy of a key that the service cancelled; while it exists and no key does, Motivo reports
    /// "cancelada".
    /// </summary>
    static readonly string ArquivoCancelada = Path.Combine(Base, "licenca-cancelada.txt");
    static readonly object TravaChave = new object();
    static readonly object TravaTeste = new object();
    /// <summary>
    /// Only one PDF at a time, because the page to print is passed through the single static folha
    /// field.
    /// </summary>
    static readonly object TravaPdf = new object();

    // um Word só para o programa inteiro, usado por uma requisição de cada vez
    static readonly object TravaWord = new object();
    /// <summary>
    /// Created lazily by NoWord and set back to null by FecharWord; touched only under TravaWord.
    /// </summary>
    static dynamic word;

    static Form janela;
    /// <summary>
    /// Shared browser environment; every view made by Tela uses it, and Pediu builds responses with
    /// it.
    /// </summary>
    static CoreWebView2Environment motor;
    /// <summary>
    /// HTML of the page being printed, served at /folha while it is not null.
    /// </summary>
    static byte[] folha;

    // requisições em curso: o processo espera por elas antes de acabar
    static int emCurso;

    [STAThread]
    static void Main()
    {
        // uma cópia só: abrir de novo chama a janela que já existe
        bool dona;
        // The names are in the Local namespace, so there is one copy per user session; dona is
        // true only for the process that created the mutex.
        using (var unica = new Mutex(true, @"Local\ControleEscalasPro", out dona))
        using (var chamar = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ControleEscalasPro.abrir"))
        {
            // A second copy only signals the first one through the event and exits without
            // touching the data.
            if (!dona) { chamar.Set(); return; }

            try
            {
                // If the data folder or file can't be written, the program stops here, since
                // nothing could be saved.
                Directory.CreateDirectory(Pasta);
                if (!File.Exists(Arquivo))
                    File.WriteAllBytes(Arquivo, Recurso("vazio.json"));
            }
            catch (Exception e)
            {
                MessageBox.Show("Não consegui gravar os dados em " + Pasta + ".\n\n" + e.Message, "Faz a Escala");
                return;
            }

            // a licença é confirmada de novo a cada 24 horas, sem sair do programa
            new Thread(() =>
            {
                // Starting at MinValue makes the first pass renew at once. A failed renewal leaves
                // ultima unchanged, so it retries every 10 minutes until it succeeds. Duration()
                // also counts a clock moved back, e.g. 30 hours back still gives 30 ≥ 24.
                var ultima = DateTime.MinValue;
                while (true)
                {
                    if ((DateTime.UtcNow - ultima).Duration().TotalHours >= 24 && Renovar())
                        ultima = DateTime.UtcNow;
                    Thread.Sleep(10 * 60 * 1000);
                }
            }) { IsBackground = true }.Start();

            Application.EnableVisualStyles();
            janela = new Form
            {
                Text = "Faz a Escala",
                BackColor = Color.White,
                ClientSize = new Size(1200, 760),
                MinimumSize = new Size(480, 400),
                StartPosition = FormStartPosition.CenterScreen,
                WindowState = FormWindowState.Maximized,
                Icon = new Icon(new MemoryStream(Recurso("icone.ico"))),
            };
            // Mostrar is async void and runs once the form is loading, so the browser control can
            // be added to it.
            janela.Load += (s, e) => Mostrar();
            // o segundo clique no programa traz para a frente a janela que já existe
            janela.Shown += (s, e) => ThreadPool.RegisterWaitForSingleObject(chamar, (x, y) =>
                NaJanela(() =>
                {
                    // Runs on the window thread through NaJanela; the wait is registered with no
                    // timeout and not once-only, so every later launch repeats this.
                    if (janela.WindowState == FormWindowState.Minimized)
                        janela.WindowState = FormWindowState.Maximized;
                    janela.TopMost = true;
                    // Setting TopMost around Activate lifts the window above the others; clearing
                    // it then restores normal stacking.
                    janela.Activate(); janela.TopMost = false;
                }), null, -1, false);
            // Blocks until the window is closed.
            Application.Run(janela);

            // 600 × 50 ms gives at most 30 seconds for the requests counted in emCurso; after that
            // Word is closed anyway.
            for (int tempo = 0; tempo < 600 && Volatile.Read(ref emCurso) > 0; tempo++)
                Thread.Sleep(50);
            FecharWord();
        }
    }

    /// <summary>
    /// Posts the action to the window thread without waiting. Once the window handle is gone,
    /// BeginInvoke throws InvalidOperationException, which is swallowed, so the action is dropped.
    /// </summary>
    static void NaJanela(Action fazer)
    {
        try { janela.BeginInvoke(fazer); }
        catch (InvalidOperationException) { /* a janela fechou no meio do caminho */ }
    }

    /// <summary>
    /// Each call makes a new view on the shared motor and adds it to the window, so it must run on
    /// the window thread. The filter routes every request under Url to Pediu instead of the
    /// network. Both the main screen and the print view come from here.
    /// </summary>
    static async Task<WebView2> Tela()
    {
        var tela = new WebView2();
        janela.Controls.Add(tela);
        await tela.EnsureCoreWebView2Async(motor);
        tela.CoreWebView2.AddWebResourceRequestedFilter(Url + "*",
            CoreWebView2WebResourceContext.All);
        tela.CoreWebView2.WebResourceRequested += Pediu;
        // vários downloads seguidos saem sem perguntar
        tela.CoreWebView2.PermissionRequested += (s, e) =>
        {
            // Only repeated downloads are granted; every other permission request keeps its
            // default handling.
            if (e.PermissionKind == CoreWebView2PermissionKind.MultipleAutomaticDownloads)
                e.State = CoreWebView2PermissionState.Allow;
        };
        // não sai do endereço do próprio programa
        tela.CoreWebView2.NavigationStarting += (s, e) => { e.Cancel = !e.Uri.StartsWith(Url); };
        return tela;
    }

    /// <summary>
    /// Being async void, it catches everything itself, shows a message and closes the window, which
    /// ends Application.Run in Main.
    /// </summary>
    static async void Mostrar()
    {
        try
        {
            // os dados do navegador ficam na pasta do usuário, não na pasta de instalação
            var ambiente = Path.Combine(Base, "tela");
            // motor must be set before Tela runs, because EnsureCoreWebView2Async uses it; a null
            // browser folder means the installed runtime is used.
            motor = await CoreWebView2Environment.CreateAsync(null, ambiente);
            var tela = await Tela();
            tela.Dock = DockStyle.Fill;         // a tela é o programa: não tem cara de navegador
            tela.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Navigating to Url makes Pediu receive "/", which Atender serves as index.html.
            tela.CoreWebView2.Navigate(Url);
        }
        catch (Exception e)
        {
            MessageBox.Show(e is WebView2RuntimeNotFoundException
                ? "Falta neste computador o WebView2, um componente gratuito da Microsoft que já vem na maioria dos Windows 10 e 11.\n\n" +
                  "Procure por \"WebView2 Runtime\" no site da Microsoft, instale e abra o programa de novo."
                : "Não consegui abrir a tela.\n\n" + e.Message, "Faz a Escala");
            janela.Close();
        }
    }

    /// <summary>
    /// Runs on the window thread. The deferral keeps the page's request open until Complete is
    /// called later. Method, path, headers and body are copied into a Pedido here, before the work
    /// moves to another thread.
    /// </summary>
    static void Pediu(object quem, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var espera = e.GetDeferral();
        // Only the path is kept and the query is dropped: ".../modelos/a1.png?x=1" becomes
        // "/modelos/a1.png".
        var pedido = new Pedido { Metodo = e.Request.Method, Caminho = new Uri(e.Request.Uri).AbsolutePath };
        foreach (var h in e.Request.Headers)
            pedido.Entrada[h.Key] = h.Value;
        using (var corpo = new MemoryStream())
        {
            // GET requests have no content, so their body is an empty array.
            if (e.Request.Content != null) e.Request.Content.CopyTo(corpo);
            pedido.Corpo = corpo.ToArray();
        }
        // o trabalho (Word, Excel, PDF) corre fora da thread da janela, para a tela não parar
        Interlocked.Increment(ref emCurso);
        Task.Run(() =>
        {
            byte[] resposta = Atender(pedido);
            // The counter drops before the reply is posted, so the wait at exit covers the work
            // itself, not the delivery.
            Interlocked.Decrement(ref emCurso);
            NaJanela(() =>
            {
                // a resposta só pode ser entregue na thread da janela
                var cabecalhos = new StringBuilder();
                // Headers are joined as "Name: value" lines separated by CRLF; TrimEnd removes the
                // final CRLF.
                foreach (var h in pedido.Saida)
                    cabecalhos.Append(h.Key + ": " + h.Value + "\r\n");
                // A null body gives an empty response (for example 204 or 403). The reason phrase
                // is "OK" below 400 and "Erro" otherwise.
                e.Response = motor.CreateWebResourceResponse(
                    resposta == null ? null : new MemoryStream(resposta),
                    pedido.Status, pedido.Status < 400 ? "OK" : "Erro", cabecalhos.ToString().TrimEnd());
                // Releases the deferral; without it the page's request would never finish.
                espera.Complete();
            });
        });
    }

    /// <summary>
    /// O PDF nasce de uma tela escondida que abre a folha mandada pela página e a imprime pelo próprio navegador.
    /// </summary>
    static byte[] PdfDaPagina(Pedido c)
    {
        try
        {
            // uma folha de cada vez
            lock (TravaPdf)
            {
                try
                {
                    // The body sent by the page becomes the HTML that Atender returns for /folha.
                    folha = c.Corpo;
                    var pronto = new TaskCompletionSource<byte[]>();
                    // Imprimir creates a control, so it is posted to the window thread; its result
                    // comes back through the TaskCompletionSource.
                    NaJanela(() => Imprimir(pronto));
                    // Waiting blocks this pool thread, not the window. The timeout is an
                    // InvalidOperationException, so its own text reaches the page, while other errors
                    // get the generic message.
                    if (!pronto.Task.Wait(TimeSpan.FromMinutes(2)))
                        throw new InvalidOperationException("O PDF demorou demais. Tente com menos pessoas.");
                    c.Tipo = "application/pdf";
                    return pronto.Task.Result;
                }
                // a folha sai antes de soltar a trava, para não apagar a da próxima requisição
                finally { folha = null; }
            }
        }
        catch (Exception e)
        {
            c.Status = 500; c.Tipo = "text/plain; charset=utf-8";
            return Encoding.UTF8.GetBytes(e is InvalidOperationException
                ? e.Message : "Não consegui gerar o PDF. Tente de novo ou use a opção Excel.");
        }
    }

    /// <summary>
    /// Opens /folha in a new view. Atender serves that page with a policy that allows only inline
    /// styles and data: images. The view then prints the page through the DevTools Page.printToPDF
    /// call and decodes the base64 "data" field of the JSON reply. Any failure goes into pronto,
    /// and the view is disposed either way.
    /// </summary>
    static async void Imprimir(TaskCompletionSource<byte[]> pronto)
    {
        WebView2 tela = null;
        try
        {
            tela = await Tela();

            var terminou = new TaskCompletionSource<bool>();
            // The handler is attached before Navigate, so the completion can't be missed; a failed
            // navigation ends in an IOException.
            tela.CoreWebView2.NavigationCompleted += (s, e) => terminou.TrySetResult(e.IsSuccess);
            tela.CoreWebView2.Navigate(Url + "folha");
            if (!await terminou.Task)
                throw new IOException("folha");

            var pdf = await tela.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.printToPDF",
                "{\"printBackground\":true,\"preferCSSPageSize\":true}");
            // MaxJsonLength is raised because the base64 of a PDF can exceed the serializer's
            // default limit.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var resultado = serializer.Deserialize<Dictionary<string, object>>(pdf);
            pronto.TrySetResult(Convert.FromBase64String((string)resultado["data"]));
        }
        catch (Exception e) { pronto.TrySetException(e); }
        finally { if (tela != null) tela.Dispose(); }
    }

    /// <summary>
    /// Reads a manifest resource by its exact name into memory; returns null when there is none,
    /// which Atender turns into 404.
    /// </summary>
    static byte[] Recurso(string nome)
    {
        using (var entrada = Assembly.GetExecutingAssembly().GetManifestResourceStream(nome))
        {
            if (entrada == null) return null;
            using (var saida = new MemoryStream()) { entrada.CopyTo(saida); return saida.ToArray(); }
        }
    }

    /// <summary>
    /// Quoted upper-case hex SHA-256 of the bytes, 64 hex digits in quotes, used as the ETag and
    /// compared with If-Match in Gravar. Equal bytes always give an equal tag.
    /// </summary>
    static string Etiqueta(byte[] b)
    {
        using (var sha = SHA256.Create()) return "\"" + BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "") + "\"";
    }

    // o código deste computador, que a chave tem de trazer
    static string Codigo()
    {
        // The 64-bit registry view is used so a 32-bit process reads the same MachineGuid.
        using (var registro = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        using (var sha = SHA256.Create())
        {
            var h = sha.ComputeHash(Encoding.UTF8.GetBytes("ControleEscalas|" + registro.GetValue("MachineGuid")));
            var codigo = "";
            // Each of the first 12 hash bytes uses its low five bits to pick one of the 32
            // characters, with a dash before the 5th and 9th, giving the form XXXX-XXXX-XXXX.
            for (int i = 0; i < 12; i++)
                codigo += (i > 0 && i % 4 == 0 ? "-" : "") + "0123456789ABCDEFGHJKMNPQRSTVWXYZ"[h[i] & 31];
            return codigo;
        }
    }

    // a chave é "dados.assinatura" em base64; os dados vêm em até quatro linhas
    static string[] Conferir(string chave)
    {
        try
        {
            // Whitespace is removed, so a key pasted with line breaks still parses. A key without
            // a dot makes partes[1] throw, which the catch turns into null.
            var partes = Regex.Replace(chave, "\\s", "").Split('.');
            var dados = Convert.FromBase64String(partes[0]);
            // The public key is an embedded resource holding a base64 ECC public blob; the
            // signature is checked over the decoded data bytes.
            using (var publica = CngKey.Import(
                Convert.FromBase64String(Encoding.ASCII.GetString(Recurso("chave-publica.txt")).Trim()),
                CngKeyBlobFormat.EccPublicBlob))
            using (var ecdsa = new ECDsaCng(publica))
            {
                if (!ecdsa.VerifyData(dados, Convert.FromBase64String(partes[1])))
                    return null;
            }
            return Encoding.UTF8.GetString(dados).Split(new[] { '\n' }, 4);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns a key only if its signature checks out and its first line equals this computer's
    /// code. It reads under TravaChave so it doesn't see the file mid-write.
    /// </summary>
    static string[] Chave()
    {
        lock (TravaChave)
        {
            var partes = File.Exists(ArquivoChave) ? Conferir(File.ReadAllText(ArquivoChave)) : null;
            return partes != null && partes[0] == Codigo() ? partes : null;
        }
    }

    static DateTime Fim(string[] l)
    {
        return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(l[3]));
    }

    // chave com prazo e sem confirmação há dois dias: vale pelo relógio guardado
    static string[] Licenca()
    {
        var chave = Chave();
        // Only timed keys whose last confirmation is at least two days away, in either direction,
        // are checked. They are compared with the highest clock Teste has ever seen, so moving the
        // clock back doesn't stretch the key. Within two days of a confirmation the end is not
        // checked.
        if (chave != null && chave.Length >= 4 && (DateTime.UtcNow - confirmada).Duration().TotalDays >= 2)
        {
            DateTime hora;
            Teste(out hora);
            if (hora >= Fim(chave)) return null;
        }
        return chave;
    }

    /// <summary>
    /// Returns "" when licensed; "vencida" when a key for this computer exists but Licenca rejects
    /// it; "cancelada" when there is no key but the cancelled copy exists; otherwise "", meaning
    /// trial.
    /// </summary>
    static string Motivo()
    {
        if (Licenca() != null) return "";
        if (Chave() != null) return "vencida";
        return File.Exists(ArquivoCancelada) ? "cancelada" : "";
    }

    static TimeSpan Restante()
    {
        // An expired or cancelled key also zeroes the trial, so it can't fall back to trial time.
        if (Motivo() != "") return TimeSpan.Zero;
        DateTime hora;
        return Teste(out hora);
    }

    // pergunta ao site pela situação da chave com prazo; 410 quer dizer chave cancelada
    static bool Renovar()
    {
        try
        {
            var chave = Chave();
            // With no key or a permanent key there is nothing to renew; returning true lets the
            // loop wait the next 24 hours.
            if (chave == null || chave.Length < 4) return true;
            // The raw text is kept to detect a key replaced while the request was running.
            var antes = File.ReadAllText(ArquivoChave);
            // Sets TLS 1.2 for the whole process through ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var pedido = (HttpWebRequest)WebRequest.Create(Site + "situacao");
            pedido.Method = "POST";
            pedido.Timeout = pedido.ReadWriteTimeout = 10000;
            pedido.AllowAutoRedirect = false;
            pedido.ContentType = "application/x-www-form-urlencoded";
            var corpo = Encoding.ASCII.GetBytes("codigo=" + Codigo());
            var nova = "";
            var cancelada = false;
            try
            {
                using (var envio = pedido.GetRequestStream()) envio.Write(corpo, 0, corpo.Length);
                using (var resposta = pedido.GetResponse())
                using (var leitor = new StreamReader(resposta.GetResponseStream()))
                    nova = leitor.ReadToEnd().Trim();
            }
            catch (WebException e)
            {
                // Only 410 Gone means cancelled; any other error or a missing response returns
                // false, leaving the key as it was for the next retry.
                using (var resposta = e.Response as HttpWebResponse)
                    cancelada = resposta != null && resposta.StatusCode == HttpStatusCode.Gone;
                if (!cancelada) return false;
            }
            lock (TravaChave)
            {
                // a chave mudou enquanto o site respondia: fica a nova
                if (!File.Exists(ArquivoChave) || File.ReadAllText(ArquivoChave) != antes) return false;
                // The key is copied to ArquivoCancelada and then deleted, so Chave returns null
                // and Motivo reports "cancelada".
                if (cancelada)
                {
                    File.Copy(ArquivoChave, ArquivoCancelada, true);
                    File.Delete(ArquivoChave);
                    confirmada = DateTime.MinValue;
                    return true;
                }
                // The reply must itself be a valid key for this computer; otherwise the old key
                // stays.
                var partes = Conferir(nova);
                if (partes == null || partes[0] != Codigo()) return false;
                // The file is rewritten only when the text changed; the reply may carry a new end
                // or be a permanent key.
                if (nova != antes.Trim()) File.WriteAllText(ArquivoChave, nova);
                // Lets Licenca skip the clock check for the next two days.
                confirmada = DateTime.UtcNow;
            }
            return true;
        }
        catch (Exception) { return false; }
    }

    static string Selo(string t)
    {
        // The first 8 hash bytes as 16 hex digits; because the machine code is included, a mark
        // from another computer fails the check.
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("teste|" + t + "|" + Codigo())), 0, 8).Replace("-", "");
    }

    // o teste dura três dias contados do primeiro uso, guardado num arquivo e no registro;
    // a hora devolvida é a maior já vista, para o relógio não voltar
    static TimeSpan Teste(out DateTime hora)
    {
        lock (TravaTeste)
        {
            // Set first, so the early return still hands back a time.
            hora = DateTime.UtcNow;
            var arquivo = Path.Combine(Base, "teste.txt");
            var agora = DateTime.UtcNow.Ticks;
            var inicio = long.MaxValue;
            var ultimo = 0L;
            var achou = false;
            using (var registro = Registry.CurrentUser.CreateSubKey(ChaveTeste))
            {
                // Two copies of the same mark, "inicio.ultimo.selo" in ticks: one in a file and
                // one in the HKCU value "t".
                var marcas = new[] { File.Exists(arquivo) ? File.ReadAllText(arquivo) : null, registro.GetValue("t") as string };
                foreach (var marca in marcas)
                {
                    if (marca == null) continue;
                    achou = true;
                    var partes = marca.Split('.');
                    if (partes.Length == 3 && Selo(partes[0] + "." + partes[1]) == partes[2])
                    {
                        // The earliest start and the latest time across valid copies are kept, so
                        // deleting or rolling back one copy doesn't restart the trial.
                        inicio = Math.Min(inicio, long.Parse(partes[0]));
                        ultimo = Math.Max(ultimo, long.Parse(partes[1]));
                    }
                }
                if (inicio == long.MaxValue)
                {
                    // Marks exist but none is valid: no trial at all. No marks anywhere: first
                    // use, so the trial starts now.
                    if (achou) return TimeSpan.Zero;
                    inicio = agora;
                }
                // ultimo never decreases, so moving the clock back leaves both it and hora at the
                // latest time seen.
                ultimo = Math.Max(ultimo, agora);
                hora = new DateTime(ultimo, DateTimeKind.Utc);
                var nova = inicio + "." + ultimo;
                nova = nova + "." + Selo(nova);
                // Both copies are rewritten on every call, including calls from Licenca and
                // Atender.
                File.WriteAllText(arquivo, nova);
                registro.SetValue("t", nova);
            }
            // Example: 2 days between inicio and ultimo leave 3 − 2 = 1 day; at 3 days or more the
            // result is zero.
            var resta = TimeSpan.FromDays(3) - TimeSpan.FromTicks(ultimo - inicio);
            return resta > TimeSpan.Zero ? resta : TimeSpan.Zero;
        }
    }

    static byte[] Ativar(Pedido c)
    {
        // The request body is the key text typed into the screen.
        var texto = Encoding.UTF8.GetString(c.Corpo);
        var nova = Conferir(texto);
        if (nova != null && nova[0] == Codigo())
        {
            lock (TravaChave)
            {
                // uma chave definitiva só dá lugar a outra definitiva
                var atual = Chave();
                // Written when there is no current key, the current key is timed (exactly four
                // lines) or the new one is permanent. A permanent key is never replaced by a timed
                // one, and the request then still succeeds on the current key. Resetting
                // confirmada makes a new timed key be confirmed or checked against the clock.
                if (atual == null || atual.Length == 4 || nova.Length < 4)
                {
                    File.WriteAllText(ArquivoChave, texto.Trim());
                    File.Delete(ArquivoCancelada);
                    confirmada = DateTime.MinValue;
                }
            }
            // Tries to confirm online at once; its result is ignored and only Licenca decides.
            Renovar();
            if (Licenca() != null)
            {
                c.Status = 204;
                return null;
            }
            c.Status = 400; c.Tipo = "text/plain; charset=utf-8";
            return Encoding.UTF8.GetBytes(Motivo() == "cancelada"
                ? "A compra desta chave foi devolvida, e a chave foi cancelada."
                : "Esta chave era provisória e já venceu. Conecte este computador à internet ou cole a chave definitiva, que está na página do seu pedido.");
        }
        c.Status = 400; c.Tipo = "text/plain; charset=utf-8";
        // null means the key didn't parse or verify; otherwise it is signed for another computer's
        // code.
        return Encoding.UTF8.GetBytes(nova == null
            ? "Esta chave não é válida. Copie a chave inteira, do começo ao fim."
            : "Esta chave é de outro computador. Peça uma chave para o código que aparece acima.");
    }

    /// <summary>
    /// Quits without saving; errors are ignored because the process may already be gone. Setting
    /// word to null makes the next NoWord start a new one.
    /// </summary>
    static void FecharWord()
    {
        lock (TravaWord)
        {
            if (word == null) return;
            try { word.Quit(false); }
            catch (Exception) { }
            word = null;
        }
    }

    // abre o arquivo só para leitura no Word do programa; se o Word caiu, abre outro e tenta mais uma vez
    static void NoWord(string arquivo, Action<object> fazer)
    {
        lock (TravaWord)
        {
            // At most two tries. The first failure closes Word and retries with a new one, and the
            // second rethrows. A missing Word (InvalidOperationException) is rethrown at once.
            // Errors thrown by fazer also cause a retry.
            for (int tentativa = 1; ; tentativa++)
            {
                try
                {
                    if (word == null)
                    {
                        var tipo = Type.GetTypeFromProgID("Word.Application");
                        if (tipo == null) throw new InvalidOperationException("Para isso é preciso ter o Word instalado neste computador.");
                        word = Activator.CreateInstance(tipo);
                        // 0 turns Word's alert dialogs off, so nothing pops up over the screen.
                        word.DisplayAlerts = 0;
                        word.AutomationSecurity = 3;    // msoAutomationSecurityForceDisable
                    }
                    // Opened read-only, without confirming conversions and without adding to the
                    // recent files list.
                    var doc = word.Documents.Open(arquivo, false, true, false, "sem senha");
                    // The document is closed without saving even if fazer throws.
                    try { fazer(doc); }
                    finally { doc.Close(false); }
                    return;
                }
                catch (InvalidOperationException) { throw; }
                catch (Exception)
                {
                    FecharWord();
                    if (tentativa == 2) throw;
                }
            }
        }
    }

    static byte[] Converter(Pedido c)
    {
        var tipo = c.Cabecalho("X-Tipo");
        // Thrown before the try, so it reaches Atender's catch and becomes a 500 with no body.
        if (tipo != "doc" && tipo != "xls") throw new ArgumentException("X-Tipo");
        // A random temp name keeps concurrent conversions apart: "…\abc" gives input "abc.xls" and
        // output "abc.xlsx".
        var origem = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var entrada = origem + "." + tipo;
        var saida = origem + (tipo == "xls" ? ".xlsx" : ".docx");
        try
        {
            File.WriteAllBytes(entrada, c.Corpo);
            if (tipo == "xls")
            {
                var tipoEx = Type.GetTypeFromProgID("Excel.Application");
                if (tipoEx == null) throw new InvalidOperationException("Este Excel é do formato antigo (.xls). Abra e salve como .xlsx antes de importar.");
                // A new Excel per conversion, quit in finally even on error.
                dynamic excel = Activator.CreateInstance(tipoEx);
                try
                {
                    excel.DisplayAlerts = false;              // não pode ter caixinha abrindo no lugar da tela
                    excel.AutomationSecurity = 3;             // desliga macros de qualquer coisa: msoAutomationSecurityForceDisable
                    dynamic pasta = excel.Workbooks.Open(entrada, 0, true, 5, "sem senha");   // somente leitura
                    pasta.SaveAs(saida, 51); // xlOpenXMLWorkbook é o .xlsx
                    pasta.Close(false);
                }
                finally { excel.Quit(); }
            }
            else
            {
                NoWord(entrada, doc => ((dynamic)doc).SaveAs2(saida, 16));  // 16 = docx
                // Word is closed after every conversion.
                FecharWord();
            }
            c.Tipo = "application/octet-stream";
            // The output is read before finally deletes both temp files; File.Delete doesn't throw
            // for a missing file.
            return File.ReadAllBytes(saida);
        }
        catch (Exception e)
        {
            c.Status = 500; c.Tipo = "text/plain; charset=utf-8";
            return Encoding.UTF8.GetBytes(e is InvalidOperationException ? e.Message
                : "Não consegui abrir o arquivo. Ele pode estar com defeito ou ter senha.");
        }
        finally
        {
            foreach (var f in new[] { entrada, saida }) try { File.Delete(f); } catch (IOException) { }
        }
    }

    static string Cabecalho(Pedido c, string nome)
    {
        // Percent-decodes the header and gives "" when it is absent. Invalid filename characters
        // include both slashes, so "a\b" is rejected; "%2E%2E" decodes to "..", which trims to ""
        // and is rejected as well.
        var nomeDecodificado = Uri.UnescapeDataString(c.Cabecalho(nome) ?? "");
        // não pode sair da pasta: nada de caractere proibido nem ponto ou espaço nas pontas
        if (nomeDecodificado.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || nomeDecodificado.Trim('.', ' ') != nomeDecodificado) throw new ArgumentException(nome);
        return nomeDecodificado;
    }

    static byte[] Comunicado(Pedido c)
    {
        var pasta = Cabecalho(c, "X-Pasta");
        var nome = Cabecalho(c, "X-Nome");
        var formato = c.Cabecalho("X-Formato") ?? "";
        // Only folders starting "COMUNICADOS - " under Downloads are written, and the name can't
        // be empty.
        if (!pasta.StartsWith("COMUNICADOS - ") || nome == "") throw new ArgumentException("X-Pasta");
        if (c.Cabecalho("X-Nova") == "1")
        {
            var nomeBase = pasta;
            var n = 2;
            // X-Nova "1" picks the first free name: if "COMUNICADOS - X" and "COMUNICADOS - X (2)"
            // exist, it becomes "COMUNICADOS - X (3)".
            while (Directory.Exists(Path.Combine(Downloads, pasta))) { pasta = nomeBase + " (" + n + ")"; n++; }
        }
        c.Saida["X-Pasta"] = Uri.EscapeDataString(pasta);  // a tela fica sabendo o nome que a pasta recebeu
        var destino = Path.Combine(Downloads, pasta);
        Directory.CreateDirectory(destino);

        // com "word" o .docx fica na pasta; senão é um arquivo temporário, apagado no fim
        var guardado = formato.Contains("word") ? Path.Combine(destino, nome + ".docx")
            : Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
        try
        {
            File.WriteAllBytes(guardado, c.Corpo);
            // With "pdf" Word exports the document into the folder; with both "word" and "pdf"
            // both files stay.
            if (formato.Contains("pdf")) NoWord(guardado,
                doc => ((dynamic)doc).ExportAsFixedFormat(Path.Combine(destino, nome + ".pdf"), 17));  // 17 = wdExportFormatPDF
        }
        catch (Exception e)
        {
            // The exception's own message is sent to the page as plain text.
            c.Status = 500; c.Tipo = "text/plain; charset=utf-8";
            return Encoding.UTF8.GetBytes(e.Message);
        }
        finally { if (!formato.Contains("word")) try { File.Delete(guardado); } catch (IOException) { } }

        c.Status = 204;
        return null;
    }

    static void Gravar(Pedido c)
    {
        var corpo = c.Corpo;
        // The If-Match check, the backup and the replace all happen under Trava, so no other read
        // or save comes between them.
        lock (Trava)
        {
            // só grava quem leu a versão que está no disco
            if (c.Cabecalho("If-Match") != Etiqueta(File.ReadAllBytes(Arquivo))) { c.Status = 412; return; }
            // Only the outer braces are checked, not the whole JSON.
            if (corpo.Length < 2 || corpo[0] != '{' || corpo[corpo.Length - 1] != '}')
            {
                c.Status = 400;
                return;
            }
            // uma cópia por dia, antes da primeira gravação
            var copias = Path.Combine(Pasta, "copias");
            Directory.CreateDirectory(copias);
            // Uses the local date, so the backup is the file as it was before that day's first
            // save.
            var copia = Path.Combine(copias, "dados-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json");
            if (!File.Exists(copia)) File.Copy(Arquivo, copia);
            File.WriteAllBytes(Arquivo + ".tmp", corpo);
            // The body goes to a temp file first and File.Replace swaps it in whole.
            File.Replace(Arquivo + ".tmp", Arquivo, null);
        }
        // The new tag is returned so the page can save again without reading the data first.
        c.Saida["ETag"] = Etiqueta(corpo);
        c.Status = 204;
    }

    static byte[] Atender(Pedido c)
    {
        byte[] corpo = null;
        try
        {
            // These headers go on every response, errors included.
            c.Saida["Cache-Control"] = "no-store";
            c.Saida["X-Content-Type-Options"] = "nosniff";
            var caminho = c.Caminho;
            var escreve = c.Metodo == "PUT";

            // Licenca, with its trial-file side effects, runs only for writes and /licenca.
            var licenca = escreve || caminho == "/licenca" ? Licenca() : null;
            // Every PUT except /dados must carry X-Escalas: 1; /dados is guarded by If-Match in
            // Gravar instead.
            if (escreve && caminho != "/dados" && c.Cabecalho("X-Escalas") != "1")
                c.Status = 403;
            else if (caminho == "/licenca" && escreve)
                corpo = Ativar(c);
            else if (caminho == "/licenca")
            {
                // horas is the trial time rounded up (25.2 h gives 26) and 0 when licensed; fim
                // and dias are filled only for timed keys; escalas is 6 without a licence.
                corpo = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new
                {
                    ok = licenca != null,
                    horas = licenca != null ? 0 : (int)Math.Ceiling(Restante().TotalHours),
                    motivo = Motivo(),
                    fim = licenca == null || licenca.Length < 4 ? "" : Fim(licenca).ToLocalTime().ToString("dd'/'MM'/'yyyy"),
                    dias = licenca == null || licenca.Length < 4 ? 0 : (int)Math.Ceiling((Fim(licenca) - DateTime.UtcNow).TotalDays),
                    codigo = Codigo(),
                    empresa = licenca == null ? "" : licenca[2],
                    escalas = licenca == null ? 6 : int.Parse(licenca[1]),
                }));
                c.Tipo = "application/json; charset=utf-8";
            }
            else if (escreve && caminho == "/comprar")
            {
                // abre a página de compra no navegador, já com o código deste computador
                Process.Start(Site + "comprar?codigo=" + Codigo());
                c.Status = 204;
            }
            else if (escreve && licenca == null && Restante() == TimeSpan.Zero)
                c.Status = 403;   // licença acabou: a tela só olha, não grava nem imprime nem converte, até ativar
            else if (escreve && caminho == "/dados")
                Gravar(c);
            else if (escreve && caminho == "/converter")
                corpo = Converter(c);
            else if (escreve && caminho == "/pdf")
                corpo = PdfDaPagina(c);
            else if (escreve && caminho == "/comunicado")
                corpo = Comunicado(c);
            else if (escreve && caminho == "/comunicados-fim")
            {
                // Word is closed after a batch of notices, and the folder is opened in Explorer
                // only if it passes the same prefix check and exists.
                FecharWord();
                var pasta = Cabecalho(c, "X-Pasta");
                if (pasta.StartsWith("COMUNICADOS - ") && Directory.Exists(Path.Combine(Downloads, pasta)))
                    Process.Start("explorer.exe", "\"" + Path.Combine(Downloads, pasta) + "\"");
                c.Status = 204;
            }
            else if (Regex.IsMatch(caminho, "^/modelos/[a-z0-9]+\\.(docx|png)$"))
            {
                // Substring(9) removes "/modelos/": "/modelos/abc.png" maps to
                // dados\modelos\abc.png.
                var arq = Path.Combine(Pasta, "modelos", caminho.Substring(9));
                // A saved template can't be replaced: 409 when the file already exists.
                if (escreve)
                {
                    // um modelo guardado não é trocado
                    if (File.Exists(arq)) c.Status = 409;
                    else { Directory.CreateDirectory(Path.GetDirectoryName(arq)); File.WriteAllBytes(arq, c.Corpo); c.Status = 204; }
                }
                else if (File.Exists(arq))
                {
                    corpo = File.ReadAllBytes(arq);
                    c.Tipo = arq.EndsWith(".png") ? "image/png" : "application/octet-stream";
                }
                else c.Status = 404;
            }
            else if (c.Metodo != "GET")
                c.Status = 405;
            else if (caminho == "/folha" && folha != null)
            {
                // The policy blocks every script and load except inline styles and data: images.
                corpo = folha;
                c.Tipo = "text/html; charset=utf-8";
                c.Politica = "default-src 'none'; style-src 'unsafe-inline'; img-src data:";
            }
            else if (caminho == "/dados")
            {
                // Read under Trava, so the tag always matches what was sent and never a
                // half-replaced file.
                lock (Trava) corpo = File.ReadAllBytes(Arquivo);
                c.Saida["ETag"] = Etiqueta(corpo);
                c.Tipo = "application/json; charset=utf-8";
            }
            else
            {
                // Other GETs come from embedded resources named by the path without its slash; the
                // content type follows the extension, and anything unrecognized is sent as
                // text/html.
                var arq = caminho == "/" ? "index.html" : caminho.Substring(1);
                corpo = Recurso(arq);
                if (corpo == null) c.Status = 404;
                else if (arq.EndsWith(".ico")) c.Tipo = "image/x-icon";
                else if (arq.EndsWith(".png")) c.Tipo = "image/png";
                else if (arq.EndsWith(".svg")) c.Tipo = "image/svg+xml";
                else c.Tipo = (arq.EndsWith(".js") ? "text/javascript" : (arq.EndsWith(".css") ? "text/css"
                    : (arq.EndsWith(".docx") ? "application/octet-stream" : "text/html"))) + "; charset=utf-8";
            }

            if (c.Tipo != null) c.Saida["Content-Type"] = c.Tipo;
            c.Saida["Content-Security-Policy"] = c.Politica;
        }
        catch (Exception)
        {
            // Any exception, such as ArgumentException from Cabecalho, becomes a 500 with no body.
            c.Status = 500; corpo = null;
        }
        return corpo;
    }
}
