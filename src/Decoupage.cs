/*
 * Finds the track boundaries inside an album stored as one audio file, and cuts each track out
 * with ffmpeg. Lire takes its marks from the CUE sheet it is given, which CuePour can locate. If
 * no CUE is usable and the file is at least DureeAlbum long, it falls back to the container
 * chapters or a cuesheet tag read through ffprobe. It sorts the tracks by start and sets each end
 * to the next start. Extraire then runs ffmpeg once per PisteAlbum, writing FLAC or MP3 into a
 * temporary folder with the tags taken from an Infos.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TriMusiqueFacile
{
    /// Une piste d'un disque importé en un seul fichier
    public sealed class PisteAlbum
    {
        /// <summary>
        /// A value of zero or less means unnumbered, and Lire replaces it with the track's position
        /// plus one.
        /// </summary>
        public int Numero;
        /// <summary>
        /// Analyser uses -1 here to mean that no INDEX 01 has been read yet.
        /// </summary>
        public double Debut;      // secondes
        /// <summary>
        /// Lire fills this with the next track's Debut, so only the last track keeps null and is
        /// read to the end of the file.
        /// </summary>
        public double? Fin;      // secondes (null = fin du fichier)
        public string Titre = "";
        public string Artiste = "";
    }

    /// Les tags écrits sur une piste découpée ou convertie
    public sealed class Infos
    {
        public string Titre = "";
        public string Artiste = "";
        public string ArtisteAlbum = "";
        public string Album = "";
        /// <summary>
        /// Zero or less means no date tag is written.
        /// </summary>
        public int Annee;
    }

    public sealed class AlbumUnFichier
    {
        public string Titre = "";
        public string Artiste = "";
        /// <summary>
        /// Kept as raw text from REM DATE or the container's date tag.
        /// </summary>
        public string Annee = "";
        public List<PisteAlbum> Pistes = new();
    }

    public static class Decoupage
    {
        /// Durée d'un audio (via TagLib, sinon ffprobe)
        public static TimeSpan Duree(string audio)
        {
            // Any TagLib failure falls through to ffprobe.
            try
            {
                using var f = TagLib.File.Create(audio);
                return f.Properties.Duration;
            }
            catch { }
            try
            {
                // ffprobe prints the bare duration in seconds with a '.' decimal point, so it is
                // parsed with the invariant culture.
                var s = Executer(Outils.Ffprobe,
                    "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", audio).Trim();
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double secondes))
                    return TimeSpan.FromSeconds(secondes);
            }
            catch { }
            // Zero when both probes fail, and Lire then treats the file as shorter than
            // DureeAlbum.
            return TimeSpan.Zero;
        }

        /// CUE correspondant à un fichier audio : même nom, ou CUE décrivant un seul FICHIER.
        /// Les CUE d'albums dans le dossier ne s'appliquent jamais à des titres qui leur sont étrangers.
        public static string? CuePour(string audio, IEnumerable<string> fichiersDuDossier)
        {
            string nomAudio = Path.GetFileNameWithoutExtension(audio);
            var cues = fichiersDuDossier.Where(f => Outils.Ext(f) == ".cue").ToList();
            // This matches both "disc.cue" and "disc.flac.cue" for "disc.flac", because removing
            // the extension of the second name leaves the audio file's full name.
            string? avecMemeNom = cues.FirstOrDefault(c =>
                Path.GetFileNameWithoutExtension(c).Equals(nomAudio, StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileNameWithoutExtension(c).Equals(Path.GetFileName(audio), StringComparison.OrdinalIgnoreCase));
            if (avecMemeNom != null) return avecMemeNom;

            foreach (var cue in cues)
            {
                var fichiers = FichiersDuCue(cue);
                // Only a CUE naming exactly one FILE is considered, and that name must equal the
                // audio name after normalization.
                if (fichiers.Count == 1 && Proche(fichiers[0], audio)) return cue;
            }
            return null;
        }

        private static bool Proche(string nomDansCue, string audio)
        {
            // Lowercases the name without its extension and drops every run of characters that are
            // neither letters nor digits, so "Live (Disc 1).wav" becomes "livedisc1".
            static string N(string s) => Regex.Replace(Path.GetFileNameWithoutExtension(s).ToLowerInvariant(), @"[^\p{L}\p{N}]+", "");
            return N(nomDansCue) == N(audio);
        }

        private static string LireTexte(string chemin)
        {
            byte[] octets = File.ReadAllBytes(chemin);
            // The strict decoder throws on invalid UTF-8, and Latin-1 is then used because it can
            // decode any byte; a leading BOM is stripped.
            try { return new UTF8Encoding(false, true).GetString(octets).TrimStart('\uFEFF'); }
            catch { return Encoding.Latin1.GetString(octets); }
        }

        public static List<string> FichiersDuCue(string cue)
        {
            try
            {
                string texte = LireTexte(cue);
                // Splitting on '\n' leaves any '\r' at the end of a line, and Trim removes it.
                return texte.Split('\n').Select(l => l.Trim())
                            .Where(l => l.StartsWith("FILE ", StringComparison.OrdinalIgnoreCase))
                            .Select(l => Valeur(l.Substring(5))).ToList();
            }
            catch { return new(); }
        }

        private static string Valeur(string s)
        {
            s = s.Trim();
            // For a quoted value the text up to the next quote is kept, so `"My Song" WAVE` gives
            // My Song; if the quote is never closed, only the quotes are trimmed.
            if (s.StartsWith('"'))
            {
                int fin = s.IndexOf('"', 1);
                return fin > 0 ? s.Substring(1, fin - 1) : s.Trim('"');
            }
            // For an unquoted value a trailing file-type keyword is dropped, so `disc.wav WAVE`
            // gives disc.wav.
            var m = Regex.Match(s, @"^(.*?)\s+(WAVE|MP3|AIFF|BINARY|MOTOROLA|FLAC)$", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : s;
        }

        /// Repère les marques de piste d'un album importé en un fichier. Elles sont lues dans l'ordre suivant :
        /// 1 - le fichier CUE associé ; 2 - les chapitres du conteneur ;
        /// 3 - un CUE intégré dans les tags. Sans CUE exploitable, un fichier plus court que DureeAlbum
        /// est un titre ordinaire -> null.
        public static AlbumUnFichier? Lire(string audio, string? cue)
        {
            AlbumUnFichier? album = null;
            if (cue != null) album = DepuisCue(cue);                 // 1
            // A CUE with fewer than two tracks gives no point to cut at, so the fallbacks are
            // tried.
            if (album == null || album.Pistes.Count < 2)
            {
                if (Duree(audio) < DureeAlbum) return null;              // n'importe quel titre ordinaire : rien à faire
                // The cuesheet tag is tried only when DepuisChapitres returns null, not when it
                // returns too few chapters.
                album = DepuisChapitres(audio) ?? DepuisCueIntegre(audio);   // 2 puis 3
            }
            if (album == null || album.Pistes.Count < 2) return null;

            // Sorting comes first because each Fin is taken from the following entry.
            album.Pistes = album.Pistes.OrderBy(p => p.Debut).ToList();
            for (int i = 0; i < album.Pistes.Count; i++)
            {
                if (album.Pistes[i].Numero <= 0) album.Pistes[i].Numero = i + 1;
                // With starts at 0, 245.5 and 512, the Fin values become 245.5, 512 and null.
                if (i + 1 < album.Pistes.Count) album.Pistes[i].Fin = album.Pistes[i + 1].Debut;
            }
            return album;
        }

        private static AlbumUnFichier? DepuisCue(string cue)
        {
            try { return Analyser(LireTexte(cue)); }
            catch { return null; }
        }

        /// Analyse le texte d'un CUE. Lit l'album (PERFORMER/TITLE/REM DATE hors piste) et chaque TRACK
        /// avec son INDEX 01. Un CUE qui référence plusieurs FILE n'est pas découpable -> null.
        public static AlbumUnFichier? Analyser(string texte)
        {
            AlbumUnFichier album = new();
            // Stays null until the first TRACK, so TITLE and PERFORMER lines before it describe
            // the album.
            PisteAlbum? courant = null;
            int nbFichiers = 0;
            foreach (string l0 in texte.Split('\n'))
            {
                string l = l0.Trim();
                if (l.Length == 0) continue;
                if (l.StartsWith("FILE ", StringComparison.OrdinalIgnoreCase))
                { nbFichiers++; continue; }
                if (l.StartsWith("TRACK ", StringComparison.OrdinalIgnoreCase))
                {
                    var mt = Regex.Match(l, @"TRACK\s+(\d+)", RegexOptions.IgnoreCase);
                    courant = new PisteAlbum
                    {
                        Numero = mt.Success ? int.Parse(mt.Groups[1].Value) : 0,
                        Debut = -1
                    };
                    album.Pistes.Add(courant);
                    continue;
                }
                if (l.StartsWith("TITLE ", StringComparison.OrdinalIgnoreCase))
                {
                    string v = Valeur(l.Substring(6));
                    if (courant == null) album.Titre = v; else courant.Titre = v;
                    continue;
                }
                if (l.StartsWith("PERFORMER ", StringComparison.OrdinalIgnoreCase))
                {
                    string v = Valeur(l.Substring(10));
                    if (courant == null) album.Artiste = v; else courant.Artiste = v;
                    continue;
                }
                if (l.StartsWith("REM DATE ", StringComparison.OrdinalIgnoreCase))
                {
                    album.Annee = Valeur(l.Substring(9));
                    continue;
                }
                // Only INDEX 01 gives the cut point; an INDEX 00 pregap is ignored.
                if (courant != null && l.StartsWith("INDEX 01 ", StringComparison.OrdinalIgnoreCase))
                {
                    // CUE times are minutes:seconds:frames at 75 frames per second, so 03:25:30
                    // gives 180 + 25 + 0.4 = 205.4 s.
                    var mi = Regex.Match(l, @"INDEX\s+01\s+(\d+):(\d+):(\d+)", RegexOptions.IgnoreCase);
                    if (mi.Success)
                        courant.Debut = int.Parse(mi.Groups[1].Value) * 60
                                      + int.Parse(mi.Groups[2].Value)
                                      + int.Parse(mi.Groups[3].Value) / 75.0;
                }
            }
            // A sheet that spans several files cannot be cut from one audio file.
            if (nbFichiers > 1) return null;
            album.Pistes.RemoveAll(p => p.Debut < 0);     // une piste sans INDEX 01 n'a pas de point de coupe
            return album;
        }

        /// Les chapitres d'un conteneur (mka, ogg...) servent de CUE de repli.
        private static AlbumUnFichier? DepuisChapitres(string audio)
        {
            try
            {
                // -show_format adds the container tags that the album header is read from.
                string sortie = Executer(Outils.Ffprobe,
                    "-v", "error", "-show_chapters", "-show_format", "-of", "json", audio);
                using var doc = JsonDocument.Parse(sortie);
                var album = new AlbumUnFichier();
                if (doc.RootElement.TryGetProperty("format", out var fmt) &&
                    fmt.TryGetProperty("tags", out var tagsFmt))
                {
                    album.Titre = Tag(tagsFmt, "album");
                    album.Artiste = Tag(tagsFmt, "album_artist");
                    if (album.Artiste.Length == 0) album.Artiste = Tag(tagsFmt, "artist");
                    album.Annee = Tag(tagsFmt, "date");
                }
                if (!doc.RootElement.TryGetProperty("chapters", out var chapitres)) return null;
                foreach (var ch in chapitres.EnumerateArray())
                {
                    var p = new PisteAlbum();
                    // start_time is given as a string of seconds; if the property is missing, the
                    // exception ends in the catch and null is returned.
                    p.Debut = double.Parse(ch.GetProperty("start_time").GetString() ?? "0", CultureInfo.InvariantCulture);
                    if (ch.TryGetProperty("tags", out var tg))
                    {
                        p.Titre = Tag(tg, "title");
                        p.Artiste = Tag(tg, "artist");
                    }
                    album.Pistes.Add(p);
                }
                return album;
            }
            catch { return null; }
        }

        /// Certains fichiers multi-titres portent le CUE complet dans les tags (cuesheet).
        private static AlbumUnFichier? DepuisCueIntegre(string audio)
        {
            try
            {
                string sortie = Executer(Outils.Ffprobe,
                    "-v", "error", "-show_entries", "format_tags", "-of", "json", audio);
                using var doc = JsonDocument.Parse(sortie);
                if (!doc.RootElement.TryGetProperty("format", out var fmt) ||
                    !fmt.TryGetProperty("tags", out var tags)) return null;
                string cuesheet = Tag(tags, "cuesheet");
                return cuesheet.Length > 0 ? Analyser(cuesheet) : null;
            }
            catch { return null; }
        }

        private static string Tag(JsonElement tags, string nom)
        {
            // Key case is ignored, and the first matching key wins.
            foreach (var prop in tags.EnumerateObject())
                if (prop.Name.Equals(nom, StringComparison.OrdinalIgnoreCase))
                    return (prop.Value.GetString() ?? "").Trim();
            return "";
        }

        /// Durée en dessous de laquelle un fichier sans CUE n'est jamais traité comme un album.
        public static readonly TimeSpan DureeAlbum = TimeSpan.FromMinutes(20);

        /// Lance un outil et attend sa sortie. Lève si l'outil manque.
        public static string Executer(string? exe, params string[] args)
        {
            if (exe == null) throw new InvalidOperationException("ffmpeg introuvable");
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Standard error is drained in the background so that the tool cannot block on a full
            // pipe while standard output is read to the end.
            _ = p.StandardError.ReadToEndAsync();
            string sortie = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return sortie;
        }

        /// Découpe une piste avec ffmpeg (flux -ss/-t). Retourne le chemin du fichier produit.
        public static string? Extraire(string audio, PisteAlbum p, int total, Infos i,
                                       string qualite, string dossierTemp, out string erreur)
        {
            erreur = "";
            // Only "flac" keeps a lossless copy; every other value produces an MP3.
            bool desSource = qualite == "flac";
            string ext = desSource ? ".flac" : ".mp3";
            // A GUID name avoids clashes between tracks extracted into the same folder.
            string sortie = Path.Combine(dossierTemp, Guid.NewGuid().ToString("N") + ext);

            var args = new List<string>
            {
                "-hide_banner", "-nostdin", "-loglevel", "error", "-y",
                "-ss", p.Debut.ToString("0.###", CultureInfo.InvariantCulture),
                "-i", audio
            };
            if (p.Fin is double fin)
            { args.Add("-t"); args.Add((fin - p.Debut).ToString("0.###", CultureInfo.InvariantCulture)); }

            void Meta(string cle, string valeur)
            { if (!string.IsNullOrWhiteSpace(valeur)) { args.Add("-metadata"); args.Add(cle + "=" + valeur); } }

            // Maps the first audio stream and, optionally, a video stream copied as attached cover
            // art. Source tags and chapters are dropped, so only the tags set below reach the
            // output.
            args.AddRange(new[] { "-map", "0:a:0", "-map", "0:v?", "-c:v", "copy", "-disposition:v", "attached_pic",
                                  "-map_metadata", "-1", "-map_chapters", "-1" });

            if (desSource)
            {
                args.AddRange(new[] { "-c:a", "flac" });
            }
            else
            {
                args.AddRange(new[] { "-c:a", "libmp3lame" });
                if (qualite == "v0") args.AddRange(new[] { "-q:a", "0" });
                else
                {
                    // A numeric quality is a bitrate in kbps, so "192" gives -b:a 192k; anything
                    // unparsable gives 320k.
                    int k = int.TryParse(qualite, out int n) ? n : 320;
                    args.AddRange(new[] { "-b:a", k + "k" });
                }
                // Writes ID3v2.3 tags together with an ID3v1 tag.
                args.AddRange(new[] { "-id3v2_version", "3", "-write_id3v1", "1" });
            }

            Meta("title", i.Titre);
            Meta("artist", i.Artiste);
            Meta("album_artist", i.ArtisteAlbum);
            Meta("album", i.Album);
            Meta("date", i.Annee > 0 ? i.Annee.ToString() : "");
            // Written as number/total, for example "3/12".
            Meta("track", p.Numero + "/" + total);

            args.Add(sortie);

            try
            {
                // If Outils.Ffmpeg is null, the exception from here is caught below, and its
                // message becomes the error.
                var psi = new ProcessStartInfo(Outils.Ffmpeg!)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardError = true, RedirectStandardOutput = true
                };
                foreach (var a in args) psi.ArgumentList.Add(a);
                using var proc = Process.Start(psi)!;
                var errTask = proc.StandardError.ReadToEndAsync();
                proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                // Success requires exit code 0 and an output file larger than 1000 bytes.
                if (proc.ExitCode == 0 && File.Exists(sortie) && new FileInfo(sortie).Length > 1000)
                    return sortie;
                // The last line of ffmpeg's stderr is reported as the error.
                erreur = errTask.Result.Trim().Split('\n').LastOrDefault() ?? "";
            }
            catch (Exception ex) { erreur = ex.Message; }
            // Removes any partial output; a failed delete is ignored, and null is returned with
            // erreur set.
            try { File.Delete(sortie); } catch { }
            return null;
        }
    }
}
