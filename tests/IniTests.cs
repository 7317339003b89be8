/*
 * Checks that Ini parses both the embedded list and a hand-written one, that the version
 * comparison works, and that Installati writes a record to a file that a new instance reads back.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EvleNex.Tests
{
    public class IniTests
    {
        [Fact]
        public void LElencoIncorporatoHaUnPrincipaleEUnAltro()
        {
            // A wrong resource name leaves s null, and StreamReader then throws.
            using (Stream s = typeof(Ini).Assembly.GetManifestResourceStream("predefinito.ini"))
            using (var r = new StreamReader(s))
            {
                Ini ini = Ini.Leggi(r.ReadToEnd());
                Assert.Contains(ini.Programmi, p => p.Principale);
                Assert.Contains(ini.Programmi, p => !p.Principale);
            }
        }

        [Fact]
        public void LeggiApplicaLeRegoleDellElenco()
        {
            // The input mixes \r\n and \n line endings, comment lines starting with ; and #, and
            // mixed-case keys, so one parse exercises each rule.
            Ini ini = Ini.Leggi(
                "; commento\r\n# commento=1\r\n\r\n" +
                "[EvleNex]\nversione=2.0\n" +
                "[uno]\nNOME=\"Uno\"\neseguibile=cartella/Uno.EXE\nicona=../su/uno.png\n" +
                "indirizzo=https://esempio.example/uno.exe\nposto=ALTRO\n" +
                "[due]\nnome=Due\neseguibile=due.exe\nindirizzo=http://esempio.example/due.exe\n" +
                "[senzanome]\neseguibile=x.exe\n" +
                "[nonexe]\nnome=Script\neseguibile=script.bat\n");

            Assert.Equal("2.0", ini.VersioneAssistenza);
            // The senzanome section has no nome and nonexe names a .bat, so both are expected to
            // be dropped.
            Assert.Equal(new[] { "uno", "due" }, ini.Programmi.Select(p => p.Chiave));
            Programma uno = ini.Programmi[0], due = ini.Programmi[1];
            Assert.Equal("Uno", uno.Nome);
            // Folder parts are expected to be stripped, so cartella/Uno.EXE becomes Uno.EXE and
            // ../su/uno.png becomes uno.png.
            Assert.Equal("Uno.EXE", uno.Eseguibile);
            Assert.Equal("uno.png", uno.Icona);
            Assert.Equal("https://esempio.example/uno.exe", uno.Indirizzo);
            Assert.False(uno.Principale);
            // The http address is expected to become empty, while the https one is kept.
            Assert.Equal("", due.Indirizzo);
            // Without posto a program is expected to be principal, while posto=ALTRO makes uno not
            // principal.
            Assert.True(due.Principale);
        }

        [Fact]
        public void CeNuovaVersioneSoloSeQuellaDelServerESuperiore()
        {
            var attuale = new Version(1, 0, 0, 0);
            Assert.True(Ini.Leggi("[evlenex]\nversione=1.0.0.1").CeNuovaVersione(attuale));
            Assert.False(Ini.Leggi("[evlenex]\nversione=1.0.0.0").CeNuovaVersione(attuale));
            // An equal version gives false, and so does an unparsable one, with no exception.
            Assert.False(Ini.Leggi("[evlenex]\nversione=nuova").CeNuovaVersione(attuale));
        }

        [Fact]
        public void InstallatiRileggeCioCheSegna()
        {
            // The unique temp name keeps runs apart, and finally deletes the file even when an
            // assertion fails.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            try
            {
                new Installati(file).Segna("Uno.exe", "3.1");
                var riletti = new Installati(file);
                // Looking up UNO.EXE expects names to match regardless of case.
                Assert.Equal("3.1", riletti.Versione("UNO.EXE"));
                Assert.Null(riletti.Versione("altro.exe"));
            }
            finally { File.Delete(file); }
        }
    }
}
