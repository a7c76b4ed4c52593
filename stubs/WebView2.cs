/*
 * Substituto do WebView2 (o navegador do Edge, que só existe no Windows), usado quando o programa é
 * compilado fora do Windows. Só tem o que src/Programa.cs usa. A tela é servida num endereço local,
 * http://127.0.0.1:<porta>/ (porta em ESCALAS_PORTA, 8750 se não houver), que se abre no Chromium;
 * cada pedido desse endereço vira um WebResourceRequested da tela, como no WebView2. O PDF é
 * impresso pelo Chromium do Debian.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionKind { UnknownPermission, MultipleAutomaticDownloads }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Settings { public bool IsStatusBarEnabled { get; set; } = true; }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; set; } }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; }
        public string Method { get; set; }
        public List<KeyValuePair<string, string>> Headers { get; } = new List<KeyValuePair<string, string>>();
        public Stream Content { get; set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream Conteudo;
        internal int Status;
        internal string Cabecalhos;
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Fim = new TaskCompletionSource<bool>();
        public void Complete() { Fim.TrySetResult(true); }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Espera;
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Espera = new CoreWebView2Deferral(); }
    }

    public class CoreWebView2Environment
    {
        internal static readonly string Endereco = "http://127.0.0.1:" +
            (Environment.GetEnvironmentVariable("ESCALAS_PORTA") ?? "8750") + "/";
        internal readonly List<CoreWebView2> Vistas = new List<CoreWebView2>();
        readonly HttpListener ouvinte = new HttpListener();

        /// <summary>
        /// The real CreateAsync uses browserExecutableFolder to locate the browser runtime. This
        /// stub ignores it, only creates userDataFolder, and starts an HttpListener on Endereco.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            var ambiente = new CoreWebView2Environment();
            ambiente.ouvinte.Prefixes.Add(Endereco);
            ambiente.ouvinte.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var contexto = ambiente.ouvinte.GetContext();
                    ThreadPool.QueueUserWorkItem(x => ambiente.Responder(contexto));
                }
            }) { IsBackground = true }.Start();
            return Task.FromResult(ambiente);
        }

        /// <summary>
        /// The real method also uses reasonPhrase for the status line. This stub drops it and keeps
        /// only the stream, status code and header text.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Conteudo = content, Status = statusCode, Cabecalhos = headers };
        }

        // entrega o pedido à primeira tela viva cujo filtro o aceita e devolve a resposta que ela deu
        void Responder(HttpListenerContext contexto)
        {
            var saida = contexto.Response;
            try
            {
                CoreWebView2 vista;
                lock (Vistas) vista = Vistas.Find(v => v.Filtro != null);
                if (vista == null) { saida.StatusCode = 404; return; }
                var pedido = new CoreWebView2WebResourceRequest
                {
                    Uri = vista.Filtro + contexto.Request.RawUrl.Substring(1),
                    Method = contexto.Request.HttpMethod,
                };
                foreach (string nome in contexto.Request.Headers)
                    pedido.Headers.Add(new KeyValuePair<string, string>(nome, contexto.Request.Headers[nome]));
                if (contexto.Request.HasEntityBody)
                {
                    pedido.Content = new MemoryStream();
                    contexto.Request.InputStream.CopyTo(pedido.Content);
                    pedido.Content.Position = 0;
                }
                var args = new CoreWebView2WebResourceRequestedEventArgs { Request = pedido };
                var feito = new TaskCompletionSource<bool>();
                vista.Controle.BeginInvoke((Action)(() =>
                {
                    vista.Pedido(args);
                    if (args.Espera == null) feito.TrySetResult(true);
                    else args.Espera.Fim.Task.ContinueWith(t => feito.TrySetResult(true));
                }));
                feito.Task.Wait();
                var resposta = args.Response;
                if (resposta == null) { saida.StatusCode = 404; return; }
                saida.StatusCode = resposta.Status;
                foreach (var linha in (resposta.Cabecalhos ?? "").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var i = linha.IndexOf(':');
                    var nome = linha.Substring(0, i);
                    var valor = linha.Substring(i + 1).Trim();
                    if (nome.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) saida.ContentType = valor;
                    else saida.AddHeader(nome, valor);
                }
                if (resposta.Conteudo != null)
                {
                    var corpo = new MemoryStream();
                    resposta.Conteudo.CopyTo(corpo);
                    saida.ContentLength64 = corpo.Length;
                    saida.OutputStream.Write(corpo.ToArray(), 0, (int)corpo.Length);
                }
            }
            catch (Exception e) { Console.Error.WriteLine(e); saida.StatusCode = 500; }
            finally { try { saida.Close(); } catch (Exception) { } }
        }
    }

    public class CoreWebView2
    {
        internal readonly CoreWebView2Environment Ambiente;
        internal readonly Control Controle;
        internal string Filtro;
        string pagina;

        internal CoreWebView2(CoreWebView2Environment ambiente, Control controle)
        {
            Ambiente = ambiente; Controle = controle;
            lock (ambiente.Vistas) ambiente.Vistas.Add(this);
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        /// <summary>
        /// This stub never raises PermissionRequested, whereas the real CoreWebView2 raises it when
        /// a page asks for a permission.
        /// </summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal void Pedido(CoreWebView2WebResourceRequestedEventArgs args)
        {
            var tratar = WebResourceRequested;
            if (tratar != null) tratar(this, args);
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            // The real CoreWebView2 keeps every filter added and honours resourceContext. This
            // stub keeps only the last uri, minus its trailing asterisks, and ignores the context.
            Filtro = uri.TrimEnd('*');
        }

        // a página é carregada pelo endereço local, que devolve o que a própria tela respondeu
        public void Navigate(string uri)
        {
            var inicio = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, inicio);
            if (inicio.Cancel) return;
            // The real Navigate loads the page inside the control. Here the page is only fetched
            // over HTTP from the local address to decide IsSuccess, and the address is printed.
            // Filtro must already be set, or this line throws.
            pagina = CoreWebView2Environment.Endereco + uri.Substring(Filtro.Length);
            Console.WriteLine("Tela: " + pagina);
            Task.Run(() =>
            {
                bool certo;
                try
                {
                    using (var resposta = (HttpWebResponse)WebRequest.Create(pagina).GetResponse())
                        certo = (int)resposta.StatusCode < 400;
                }
                catch (WebException) { certo = false; }
                Controle.BeginInvoke((Action)(() =>
                {
                    if (NavigationCompleted != null)
                        NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = certo });
                }));
            });
        }

        // só Page.printToPDF: o Chromium do Debian imprime a página atual, sem cabeçalho nem rodapé
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            // The real method forwards any DevTools method and its parameters. This stub accepts
            // only Page.printToPDF, ignores parametersAsJson and prints the current address with a
            // separate headless chromium process.
            if (methodName != "Page.printToPDF") throw new NotSupportedException(methodName);
            return Task.Run(() =>
            {
                var pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(pasta);
                try
                {
                    var pdf = Path.Combine(pasta, "folha.pdf");
                    var chromium = Process.Start(new ProcessStartInfo("chromium",
                        "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
                        "--disable-component-update --disable-sync --no-pdf-header-footer --user-data-dir=\"" + Path.Combine(pasta, "perfil") +
                        "\" --print-to-pdf=\"" + pdf + "\" " + pagina) { UseShellExecute = false, RedirectStandardError = true });
                    chromium.StandardError.ReadToEnd();
                    chromium.WaitForExit();
                    return "{\"data\":\"" + Convert.ToBase64String(File.ReadAllBytes(pdf)) + "\"}";
                }
                finally { Directory.Delete(pasta, true); }
            });
        }

        internal void Fechar() { lock (Ambiente.Vistas) Ambiente.Vistas.Remove(this); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The real call initializes the browser asynchronously. This stub creates the core
            // object synchronously and returns an already completed task.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment, this);
            return Task.FromResult(0);
        }

        protected override void Dispose(bool disposing)
        {
            if (CoreWebView2 != null) CoreWebView2.Fechar();
            base.Dispose(disposing);
        }
    }
}
