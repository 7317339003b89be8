/*
 * Turns the text of the program list into Programma objects and keeps track of which version of
 * each program was last downloaded. Leggi works in two passes. It first groups key=value lines
 * under the section header above them, then turns each section into a Programma, setting the
 * evlenex section aside as the assistant's own latest version. CeNuovaVersione compares that
 * version with a given one. Installati loads a map from executable name to version in its
 * constructor and rewrites the whole file on every Segna.
 */
using System;
using System.Collections.Generic;

namespace EvleNex
{
    /// <summary>Un programma dell'elenco, come descritto da una sezione del file ini.</summary>
    public sealed class Programma
    {
        /// <summary>
        /// Leggi fills every string, using "" for a missing key, so callers test against "" rather
        /// than null.
        /// </summary>
        public string Chiave, Nome, Descrizione, Eseguibile, Versione, Icona, Messaggio, Indirizzo;
        /// <summary>
        /// False only when the section's posto key is altro in any case; a missing posto counts as
        /// principal.
        /// </summary>
        public bool Principale;
    }

    /// <summary>Il file che elenca i programmi e la versione più recente dell'assistenza.</summary>
    public sealed class Ini
    {
        public List<Programma> Programmi { get; } = new List<Programma>();
        public string VersioneAssistenza { get; private set; } = "";
        public string Testo { get; private set; }

        /// <summary>
        /// Sezioni col nome tra [ ], seguite da righe chiave=valore. Le righe vuote
        /// e quelle che iniziano con ; o # si saltano.
        /// </summary>
        public static Ini Leggi(string testo)
        {
            // A null text is parsed as empty, which gives no programs and an empty
            // VersioneAssistenza.
            var ini = new Ini { Testo = testo ?? "" };
            // A list keeps the sections in file order, and a repeated section name gives two
            // separate entries.
            var sezioni = new List<KeyValuePair<string, Dictionary<string, string>>>();
            Dictionary<string, string> cur = null;
            // Carriage returns are removed first so that CRLF and LF files split into the same
            // lines.
            foreach (string riga in ini.Testo.Replace("\r", "").Split('\n'))
            {
                string r = riga.Trim();
                if (r.Length == 0 || r[0] == ';' || r[0] == '#') continue;
                // A header such as [ Foo ] gives the name Foo, and cur now points at the new
                // section's dictionary, so the keys that follow land there.
                if (r[0] == '[' && r.EndsWith("]"))
                    sezioni.Add(new KeyValuePair<string, Dictionary<string, string>>(
                        r.Substring(1, r.Length - 2).Trim(),
                        cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
                else
                {
                    int uguale = r.IndexOf('=');
                    // Lines before the first header, lines with no = and lines starting with = are
                    // dropped. A repeated key overwrites the earlier one, and surrounding double
                    // quotes are stripped from values.
                    if (cur != null && uguale > 0)
                        cur[r.Substring(0, uguale).Trim()] = r.Substring(uguale + 1).Trim().Trim('"');
                }
            }

            foreach (KeyValuePair<string, Dictionary<string, string>> s in sezioni)
            {
                string Val(string k) => s.Value.TryGetValue(k, out string v) ? v : "";
                if (s.Key.Equals("evlenex", StringComparison.OrdinalIgnoreCase))
                {
                    ini.VersioneAssistenza = Val("versione");
                    continue;
                }
                // Only the file-name part is kept, so ../x/tool.exe becomes tool.exe; this name is
                // later joined to the local folder and to the server address.
                string esegue = System.IO.Path.GetFileName(Val("eseguibile"));
                // A section becomes a program only if it has a nome and an executable ending in
                // .exe.
                if (Val("nome") == "" || esegue == "" || !esegue.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    continue;
                ini.Programmi.Add(new Programma
                {
                    Chiave = s.Key,
                    Nome = Val("nome"),
                    Descrizione = Val("descrizione"),
                    Eseguibile = esegue,
                    Versione = Val("versione"),
                    Icona = System.IO.Path.GetFileName(Val("icona")),
                    Messaggio = Val("messaggio"),
                    Indirizzo = Val("indirizzo").StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        ? Val("indirizzo") : "",
                    Principale = !Val("posto").Equals("altro", StringComparison.OrdinalIgnoreCase)
                });
            }
            return ini;
        }

        /// <summary>
        /// False when VersioneAssistenza is empty or cannot be parsed as a Version; for example,
        /// 1.2.0 against an attuale of 1.1.5 gives true.
        /// </summary>
        public bool CeNuovaVersione(Version attuale) =>
            Version.TryParse(VersioneAssistenza, out Version v) && v > attuale;
    }

    /// <summary>
    /// Registra la versione già scaricata di ogni programma, per non riscaricarli tutti a ogni avvio.
    /// </summary>
    public sealed class Installati
    {
        private readonly string file;
        /// <summary>
        /// Maps an executable name, compared case-insensitively, to the version string recorded
        /// when it was downloaded.
        /// </summary>
        private readonly Dictionary<string, string> v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Installati(string file)
        {
            this.file = file;
            // A missing file leaves the map empty, so every program counts as never downloaded.
            if (!System.IO.File.Exists(file)) return;
            foreach (string riga in System.IO.File.ReadAllLines(file))
            {
                int uguale = riga.IndexOf('=');
                // Each line is split at its first =; lines without = or starting with it are
                // ignored, and a later duplicate wins.
                if (uguale > 0) v[riga.Substring(0, uguale)] = riga.Substring(uguale + 1);
            }
        }

        /// <summary>
        /// null, not "", means the executable was never recorded; Avvia's ?? chain and its
        /// comparison depend on that.
        /// </summary>
        public string Versione(string exe) => v.TryGetValue(exe, out string s) ? s : null;

        public void Segna(string exe, string versione)
        {
            // A null version is stored as "", and the whole map is written back to the file on
            // each call.
            v[exe] = versione ?? "";
            System.IO.File.WriteAllLines(file, System.Linq.Enumerable.Select(v, p => p.Key + "=" + p.Value));
        }
    }
}
