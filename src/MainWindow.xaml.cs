/*
 * Runs the window that lists the support programs, downloads or updates the chosen one and starts
 * it once the customer has ticked the acceptance box. The constructor shows the list from the last
 * saved copy, or from the embedded predefinito.ini. Once the window has loaded, AggiornaElenco
 * replaces that list with the one on the server. A click on a card goes through Scegli, the clause
 * panel and Continua_Click to Avvia, which uses the recorded version to decide whether to call
 * Scarica and reports through StatoInCorso and StatoFinale. The occupato flag lasts for the whole
 * of Avvia; it blocks new choices and stops a list refresh from rebuilding the cards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvleNex
{
    /// <summary>
    /// Finestra principale: elenca i programmi di assistenza distribuiti dal server,
    /// li scarica o li aggiorna quando serve e li avvia dopo che il cliente ha accettato la clausola.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opened in the browser by Scarica_Click; program files come from server instead.
        /// </summary>
        private const string Sito = "https://assistenza.fornitore.example/";
        private const string NomeIni = "evlenex.ini";
        /// <summary>
        /// Per-user folder holding the downloaded executables, the cached list, installati.ini and
        /// the icons; programs are started with it as working directory.
        /// </summary>
        private static readonly string Cartella =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sportello Assistenza");
        private static readonly string CartellaIcone = Path.Combine(Cartella, "icone");
        /// <summary>
        /// Sent in the User-Agent, and compared with the list's evlenex version to decide whether
        /// Avviso is shown.
        /// </summary>
        private static readonly Version Versione = Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Base address for the list and for programs without their own address; it ends with /
        /// both as given here and after a --server override.
        /// </summary>
        private readonly string server = "https://assistenza.fornitore.example/programmi/";
        private readonly string icone;
        private readonly HttpClient http;
        private readonly Installati installati;
        /// <summary>
        /// Replaced as a whole by AggiornaElenco; Mostra and the Avviso check read it.
        /// </summary>
        private Ini ini;
        /// <summary>
        /// Set by Scegli and launched by Continua_Click once the clause is accepted.
        /// </summary>
        private Programma scelto;
        private bool occupato;

        public MainWindow()
        {
            InitializeComponent();
            string alternativo = Environment.GetCommandLineArgs().FirstOrDefault(a =>
                a.StartsWith("--server=", StringComparison.OrdinalIgnoreCase));
            if (alternativo != null)
                server = alternativo.Substring("--server=".Length).TrimEnd('/') + "/";
            icone = new Uri(new Uri(server), "../icone/").ToString();
            // Creating CartellaIcone also creates Cartella, which Installati, the cached list and
            // the downloads all write into.
            Directory.CreateDirectory(CartellaIcone);
            installati = new Installati(Path.Combine(Cartella, "installati.ini"));

            // Adds TLS 1.2 to the allowed protocols without removing the others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // This timeout is shared by every request; AggiornaElenco and VersioneSulSito also set
            // shorter limits of their own with cancellation tokens.
            http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("EvleNex/" + Versione);

            // Si parte dall'ultima copia scaricata dell'elenco, o da quella incorporata,
            // e a finestra caricata la si aggiorna dal server.
            string locale = Path.Combine(Cartella, NomeIni);
            ini = Ini.Leggi(File.Exists(locale) ? File.ReadAllText(locale) : Predefinito());
            Mostra();
            // The server refresh starts only once Loaded fires, after the local list is already on
            // screen.
            Loaded += async (s, e) => await AggiornaElenco(locale);
        }

        private static string Predefinito()
        {
            // Reads the embedded resource predefinito.ini; it is used only when no downloaded list
            // has been saved yet.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("predefinito.ini"))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
        }

        private async Task AggiornaElenco(string locale)
        {
            try
            {
                string testo;
                // The list download gets 15 seconds; a timeout, an error status or any other
                // exception falls through to the outer catch and keeps the current list.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                using (HttpResponseMessage r = await http.GetAsync(server + NomeIni, cts.Token))
                {
                    r.EnsureSuccessStatusCode();
                    testo = await r.Content.ReadAsStringAsync();
                }
                Ini nuovo = Ini.Leggi(testo);
                // A reply with no usable program is ignored, so it never replaces the local list;
                // this return also skips the Avviso update below.
                if (nuovo.Programmi.Count == 0) return;

                // Icons are fetched again only when the list text differs from the saved copy or
                // the icon file is missing; a failed icon download is ignored, and Icona then
                // falls back to the bundled image or the placeholder.
                bool cambiato = !File.Exists(locale) || File.ReadAllText(locale) != testo;
                foreach (Programma p in nuovo.Programmi.Where(p => p.Icona != ""))
                {
                    string dove = Path.Combine(CartellaIcone, p.Icona);
                    if (cambiato || !File.Exists(dove))
                        try { await Scarica(icone + p.Icona, dove, null, true); }
                        catch { }
                }
                // The text is saved only after the icon pass and is what the next start reads;
                // while a launch is running the cards are not rebuilt.
                File.WriteAllText(locale, testo);
                ini = nuovo;
                if (!occupato) Mostra();
            }
            catch { /* il server non è raggiungibile: resta l'elenco già caricato */ }
            Avviso.Visibility = ini.CeNuovaVersione(Versione) ? Visibility.Visible : Visibility.Collapsed;
        }

        // --- Le schede: righe grandi per i principali, tessere per gli altri ---

        private void Mostra()
        {
            // Rebuilds both panels from ini in list order: principal programs as rows, the others
            // as tiles.
            Principali.Children.Clear();
            Altri.Children.Clear();
            foreach (Programma p in ini.Programmi)
            {
                if (p.Principale) Principali.Children.Add(Riga(p));
                else Altri.Children.Add(Tessera(p));
            }
            // With no secondary programs, the button is hidden and the panel collapsed; otherwise
            // the panel keeps its current open or closed state.
            AltroBtn.Visibility = Altri.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (Altri.Children.Count == 0) Altri.Visibility = Visibility.Collapsed;
        }

        private Button Riga(Programma p)
        {
            var testi = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            testi.Children.Add(new TextBlock { Text = p.Nome, FontSize = 17, FontWeight = FontWeights.Bold });
            if (p.Descrizione != "")
                testi.Children.Add(new TextBlock { Text = p.Descrizione, Foreground = (Brush)FindResource("Spento") });

            var freccia = new System.Windows.Shapes.Path { Style = (Style)FindResource("Ico"),
                Data = (Geometry)FindResource("ico-chevron-right") };
            // The arrow is added first and docked right, so the last child, the text stack, fills
            // the width that is left.
            DockPanel.SetDock(freccia, Dock.Right);

            var riga = new DockPanel();
            riga.Children.Add(freccia);
            riga.Children.Add(Icona(p, 46, 12, new Thickness(0, 0, 14, 0)));
            riga.Children.Add(testi);
            return Pulsante("Riga", riga, p);
        }

        private Button Tessera(Programma p)
        {
            var colonna = new StackPanel();
            FrameworkElement ico = Icona(p, 40, 10, new Thickness(0, 0, 0, 6));
            ico.HorizontalAlignment = HorizontalAlignment.Center;
            colonna.Children.Add(ico);
            colonna.Children.Add(new TextBlock { Text = p.Nome, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            return Pulsante("Tessera", colonna, p);
        }

        private Button Pulsante(string stile, object contenuto, Programma p)
        {
            var b = new Button { Style = (Style)FindResource(stile), Content = contenuto, ToolTip = p.Nome };
            // The name becomes both the tooltip and the accessible name; the handler captures p,
            // so each button opens the clause for its own program.
            System.Windows.Automation.AutomationProperties.SetName(b, p.Nome);
            b.Click += (s, e) => Scegli(p);
            return b;
        }

        private FrameworkElement Icona(Programma p, double lato, double raggio, Thickness margine)
        {
            ImageSource img = CaricaIcona(p.Icona);
            // Without an image, a rounded placeholder of the same size is drawn with a glyph at
            // 43% of the side: a 46 px row icon gets a glyph of about 19.8 px.
            if (img == null)
                return new Border { Width = lato, Height = lato, CornerRadius = new CornerRadius(raggio),
                    Margin = margine, Background = (Brush)FindResource("VerdeTenue"),
                    Child = new System.Windows.Shapes.Path { Style = (Style)FindResource("Ico"), Data = (Geometry)FindResource("ico-grid-2"),
                        Fill = (Brush)FindResource("VerdeScuro"), Width = lato * 0.43, Height = lato * 0.43 } };

            var immagine = new Image { Source = img, Width = lato, Height = lato, Margin = margine };
            RenderOptions.SetBitmapScalingMode(immagine, BitmapScalingMode.HighQuality);
            return immagine;
        }

        private static ImageSource CaricaIcona(string nome)
        {
            // An empty name means no icon, and the caller then draws the placeholder.
            if (nome == "") return null;
            string dove = Path.Combine(CartellaIcone, nome);
            try
            {
                if (File.Exists(dove))
                {
                    var b = new BitmapImage();
                    b.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not kept open and
                    // a later icon download can replace it; Freeze makes the image read-only and
                    // usable across threads.
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.UriSource = new Uri(dove);
                    b.EndInit();
                    b.Freeze();
                    return b;
                }
            }
            catch { /* una copia scaricata andata male: si ripiega su quella incorporata */ }
            // When the cached file is missing or cannot be read, an image with the same name
            // bundled under Risorse is tried, and if that fails too the result is null.
            try { return new BitmapImage(new Uri("pack://application:,,,/Risorse/" + nome)); }
            catch { return null; }
        }

        private void Altro_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the secondary panel and turns the arrow down when it opens and right when it
            // closes.
            bool mostra = Altri.Visibility != Visibility.Visible;
            Altri.Visibility = mostra ? Visibility.Visible : Visibility.Collapsed;
            AltroFreccia.Data = (Geometry)FindResource(mostra ? "ico-chevron-down" : "ico-chevron-right");
        }

        // --- Avvio: prima la clausola, che il cliente deve aver letto, poi il programma ---

        private void Scegli(Programma p)
        {
            // Ignored while a launch is running; otherwise the box is cleared every time, so
            // acceptance is given anew for each program.
            if (occupato) return;
            scelto = p;
            Accetto.IsChecked = false;
            Clausola.Visibility = Visibility.Visible;
            Accetto.Focus();
        }

        private void Accetto_Changed(object sender, RoutedEventArgs e) =>
            Continua.IsEnabled = Accetto.IsChecked == true;

        private void Annulla_Click(object sender, RoutedEventArgs e) =>
            Clausola.Visibility = Visibility.Collapsed;

        private async void Continua_Click(object sender, RoutedEventArgs e)
        {
            // Checks the box itself again instead of relying on Continua's enabled state.
            if (Accetto.IsChecked != true) return;
            Clausola.Visibility = Visibility.Collapsed;
            await Avvia(scelto);
        }

        private async Task Avvia(Programma p)
        {
            // Set before any await, so clicks during the launch reach Scegli and are ignored;
            // finally clears it whatever the outcome.
            occupato = true;
            Altri.Visibility = Visibility.Collapsed;
            AltroFreccia.Data = (Geometry)FindResource("ico-chevron-right");
            string exe = Path.Combine(Cartella, p.Eseguibile);
            try
            {
                StatoInCorso("Verifica degli aggiornamenti in corso…");
                // With its own address, the version is read from the server headers, falling back
                // to the recorded version and then ""; without one, it is the list's versione, so
                // with no network no download is forced.
                string versione = p.Indirizzo != ""
                    ? await VersioneSulSito(p.Indirizzo) ?? installati.Versione(p.Eseguibile) ?? ""
                    : p.Versione;
                // Downloads when the file is missing or when a known version differs from the
                // recorded one; for example, recorded 1.3 and list 1.4 downloads, and Segna then
                // records 1.4. An empty version with the file present skips the check.
                if (!File.Exists(exe) || (versione != "" && installati.Versione(p.Eseguibile) != versione))
                {
                    try
                    {
                        await Scarica(p.Indirizzo != "" ? p.Indirizzo : server + p.Eseguibile, exe,
                            n => StatoInCorso("Download di " + p.Nome + " in corso…", n));
                        installati.Segna(p.Eseguibile, versione);
                    }
                    catch when (File.Exists(exe)) { /* non c'è rete ma c'è già una copia da avviare */ }
                }
                StatoInCorso("Avvio di " + p.Nome + "…");
                // A native error 1223 from this call is treated below as a launch the customer
                // cancelled and can retry; any other failure gets the connection message.
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Cartella });
                // An empty Messaggio gives "Nome è pronto: ", which Trim and TrimEnd(':') shorten
                // to "Nome è pronto".
                StatoFinale(true, (p.Nome + " è pronto: " + p.Messaggio).Trim().TrimEnd(':'));
            }
            catch (System.ComponentModel.Win32Exception nativo) when (nativo.NativeErrorCode == 1223)
            {
                StatoFinale(false, "L'avvio di " + p.Nome + " è stato annullato. Puoi riprovare quando vuoi.");
            }
            catch
            {
                StatoFinale(false, "Non è stato possibile avviare "
                    + p.Nome + ". Controlla la connessione a internet e riprova, "
                    + "oppure chiamaci allo 000 0000000.");
            }
            finally { occupato = false; }
        }

        private void StatoInCorso(string testo, int? percento = null)
        {
            Stato.Visibility = Visibility.Visible;
            StatoRiga.Visibility = Barra.Visibility = Visibility.Visible;
            Fatto.Visibility = Visibility.Collapsed;
            StatoTesto.Text = testo;
            StatoPc.Text = percento.HasValue ? percento + "%" : "";
            // The fill is a share of the bar's current width: 40% of a 300 px bar is 120 px. With
            // no percentage, the fill is empty and no figure is shown.
            BarraPiena.Width = Barra.ActualWidth * (percento.GetValueOrDefault() / 100.0);
        }

        private void StatoFinale(bool ok, string testo)
        {
            // Hides the progress row and the bar and shows the result box; success and failure get
            // a different background, text colour and icon, and Stato stays visible.
            StatoRiga.Visibility = Barra.Visibility = Visibility.Collapsed;
            Fatto.Visibility = Visibility.Visible;
            Fatto.Background = new SolidColorBrush(ok
                ? Color.FromRgb(0xEA, 0xF5, 0xEE) : Color.FromRgb(0xFD, 0xEE, 0xE8));
            Brush colore = ok
                ? (Brush)FindResource("VerdeScuro") : new SolidColorBrush(Color.FromRgb(0xA3, 0x2A, 0x0B));
            FattoTesto.Foreground = FattoIco.Fill = colore;
            FattoIco.Data = (Geometry)FindResource(ok ? "ico-circle-check" : "ico-triangle-exclamation");
            FattoTesto.Text = testo;
        }

        // --- Scarico: la versione sul server si ricava dalle intestazioni della risposta ---

        private async Task<string> VersioneSulSito(string url)
        {
            try
            {
                // A HEAD request with a 10-second limit reads only the headers, without
                // downloading the file.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                using (HttpResponseMessage r = await http.SendAsync(
                    new HttpRequestMessage(HttpMethod.Head, url), cts.Token))
                {
                    if (!r.IsSuccessStatusCode) return null;
                    // The version is the ETag without quotes, or else Last-Modified in universal
                    // sortable form, or else the content length; an error status, a missing value
                    // or an exception gives null.
                    string versione = r.Headers.ETag?.Tag.Trim('"')
                        ?? r.Content.Headers.LastModified?.ToString("u")
                        ?? r.Content.Headers.ContentLength?.ToString();
                    return string.IsNullOrEmpty(versione) ? null : versione;
                }
            }
            catch { return null; }
        }

        private async Task Scarica(string url, string destinazione, Action<int> avanzamento = null, bool png = false)
        {
            // The body is written to destinazione plus .scarica and replaces the target only after
            // the check below, so an interrupted or rejected download leaves the existing file in
            // place.
            string tmp = destinazione + ".scarica";
            // ResponseHeadersRead lets the body be streamed in 80 KB chunks instead of being
            // buffered whole.
            using (HttpResponseMessage r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                r.EnsureSuccessStatusCode();
                long? totale = r.Content.Headers.ContentLength;
                using (Stream da = await r.Content.ReadAsStreamAsync())
                using (FileStream a = File.Create(tmp))
                {
                    byte[] buf = new byte[81920];
                    long letti = 0;
                    int ultimo = -1;
                    int n;
                    while ((n = await da.ReadAsync(buf, 0, buf.Length)) > 0)
                    {
                        await a.WriteAsync(buf, 0, n);
                        letti += n;
                        // Progress is reported only when the whole percentage changes, so 5 MB of
                        // 20 MB gives 25. Without a Content-Length it stays 0 and is reported
                        // once.
                        int pc = totale > 0 ? (int)(letti * 100 / totale.Value) : 0;
                        if (avanzamento != null && pc != ultimo)
                        {
                            ultimo = pc;
                            avanzamento(pc);
                        }
                    }
                }
            }
            // Once the file is closed, its first bytes are checked: the PNG signature for icons,
            // otherwise the MZ header of a Windows executable. A file that is too short leaves
            // zeros in firma and fails the check.
            byte[] firma = new byte[4];
            using (FileStream f = File.OpenRead(tmp)) f.Read(firma, 0, 4);
            if (png ? (firma[0] != 137 || firma[1] != 80 || firma[2] != 78 || firma[3] != 71)
                   : (firma[0] != 0x4D || firma[1] != 0x5A))
            {
                File.Delete(tmp);
                throw new InvalidDataException("Il server non ha mandato il file atteso: " + url);
            }
            // File.Move does not overwrite, so the old file is deleted first.
            if (File.Exists(destinazione)) File.Delete(destinazione);
            File.Move(tmp, destinazione);
        }

        /// <summary>
        /// Opens Sito in the default browser.
        /// </summary>
        private void Scarica_Click(object sender, RoutedEventArgs e) =>
            Process.Start(new ProcessStartInfo(Sito) { UseShellExecute = true });
    }
}
