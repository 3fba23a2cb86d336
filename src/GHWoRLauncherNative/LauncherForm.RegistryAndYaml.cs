/*
 * Fixes where installed Xbox-style packages sit on disk, installs a custom cache file, and keeps a
 * small text registry of user-registered custom packages, all under the launcher's content and
 * user roots. It also turns grid selections and package titles into display data, and edits an
 * imported song.yml so it carries a GH:WoR target with a given song-id and cdl. The registry
 * helpers always re-read the file and rewrite it whole, and each change marks the custom cache
 * dirty. The YAML helpers work on raw lines and space indentation rather than a parser, so each
 * edit is re-read and checked after it is written.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions;
using System.Globalization; using System.Windows.Forms;

namespace GHWoRLauncherNative {
    internal sealed partial class LauncherForm : Form {

        /// <summary>
        /// Scans each eight-hex-digit folder under Content for STFS files in its 00000002 subfolder
        /// and compares the folder name with the title ID stored inside each file. Mismatched files
        /// are backed up, then moved or removed as exact duplicates. Their header and registry
        /// entry follow them. A localized summary of the counts and per-file warnings is returned.
        /// </summary>
        private string RepairInstalledTitleIdsCore() {
            string content=ContentRoot();
            if (!Directory.Exists(content)) return T("No existe la carpeta Content.","The Content folder does not exist.");
            int repaired=0;
            int duplicates=0;
            int healthy=0;
            List<string> warnings=new List<string>();
            // One timestamp per run, so every backup made in this pass lands in the same batch
            // folder.
            string backupBatch=DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            foreach (string folder in Directory.GetDirectories(content)) {
                // Folder names are upper-cased before the check, so a folder named 4156083a still
                // counts as a title folder.
                string candidateTitleId=Path.GetFileName(folder).ToUpperInvariant();
                if(!Regex.IsMatch(candidateTitleId,"^[0-9A-F]{8}$")) continue;
                string filesRoot=Path.Combine(folder,"00000002");
                if(!Directory.Exists(filesRoot)) continue;
                foreach(string file in Directory.GetFiles(filesRoot,"*",SearchOption.TopDirectoryOnly)) {
                    // Files without the STFS magic are skipped silently; files that have it but
                    // whose title ID can't be read become warnings instead of stopping the scan.
                    if(!WoRStfsCacheReader.HasStfsMagic(file)) continue;
                    string correctTitleId;
                    string readError;
                    if(!TryReadEmbeddedStfsTitleId(file,out correctTitleId,out readError)) {
                        warnings.Add(Path.GetFileName(file)+": "+readError);
                        continue;
                    }
                    // The comparison ignores case, so a file already in its correct folder only
                    // increments the healthy count and nothing is copied.
                    if(string.Equals(candidateTitleId,correctTitleId,StringComparison.OrdinalIgnoreCase)) { healthy++; continue; }
                    string destinationRoot=Path.Combine(content,correctTitleId,"00000002");
                    string destination=Path.Combine(destinationRoot,Path.GetFileName(file));
                    Directory.CreateDirectory(destinationRoot);
                    // The backup is taken before any move or delete, including the case below
                    // where the destination differs and the file stays put.
                    string batchBackup=Path.Combine(UserRoot(),"_Launcher_Backups",backupBatch,"TitleIdRepair",candidateTitleId,"00000002",Path.GetFileName(file));
                    Directory.CreateDirectory(Path.GetDirectoryName(batchBackup));
                    File.Copy(file,batchBackup,true);
                    bool moved=false;
                    if(File.Exists(destination)) {
                        // An existing destination is compared by SHA-256. Identical content means
                        // the misplaced copy is redundant and is deleted; different content is
                        // left alone and reported.
                        bool same=string.Equals(Sha256File(file),Sha256File(destination),StringComparison.OrdinalIgnoreCase);
                        if(same){ File.Delete(file); duplicates++; moved=true; }
                        else warnings.Add(Path.GetFileName(file)+": "+candidateTitleId+" -> "+correctTitleId+T(" tiene un archivo distinto en destino; no lo moví."," has a different destination file; it was not moved."));
                    } else {
                        File.Move(file,destination); repaired++; moved=true; }
                    // Headers and the registry are only touched when the package actually left its
                    // old folder.
                    if(!moved) continue;
                    string oldHeader=Path.Combine(folder,"Headers","00000002",Path.GetFileName(file)+".header");
                    if(File.Exists(oldHeader)) {
                        string newHeaderDir=Path.Combine(content,correctTitleId,"Headers","00000002");
                        string newHeader=Path.Combine(newHeaderDir,Path.GetFileName(file)+".header");
                        Directory.CreateDirectory(newHeaderDir);
                        // An existing header at the destination is kept, and the old header then
                        // stays in the wrong folder.
                        if(!File.Exists(newHeader)) File.Move(oldHeader,newHeader);
                    }
                    // Keeps a registry entry pointing at the package under its new title ID; this
                    // uses the bare file name, which equals the package name the registry stores.
                    UpdateRegisteredCustomLocation(candidateTitleId, correctTitleId, Path.GetFileName(file));
                }
            }
            // Lines are joined with CRLF because the text is shown directly in a message box.
            var result=T("Title IDs reparados: ","Repaired Title IDs: ")+repaired+"\r\n"+T("Duplicados eliminados: ","Duplicates removed: ")+duplicates+"\r\n"+T("Ya correctos: ","Already correct: ")+healthy;
            if(warnings.Count>0) result+="\r\n\r\n"+T("Advertencias:","Warnings:")+"\r\n- "+string.Join("\r\n- ",warnings.ToArray());
            return result;
        }

        /// <summary>
        /// Runs the repair, shows the summary, and refreshes both lists; any exception is shown as
        /// an error box instead of propagating.
        /// </summary>
        private void RepairInstalledTitleIdsInteractive() {
            try {
                string summary=RepairInstalledTitleIdsCore();
                GHWoRWorSkin.WorBox.Show(this,summary,T("Reparar Title IDs","Repair Title IDs"),MessageBoxButtons.OK,MessageBoxIcon.Information);
                // Both lists are refreshed because moved packages can change what either grid
                // shows.
                RefreshDlc(); RefreshCustom();
            } catch(Exception ex) { GHWoRWorSkin.WorBox.Show(this,ex.Message,T("Error reparando Title IDs","Error repairing Title IDs"),MessageBoxButtons.OK,MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Lets the user pick any file and copies it under the fixed name ghm_custom_cache into
        /// 41560830\00000002, whatever the chosen file was called.
        /// </summary>
        private void InstallCustomCache() {
            using (var dialog=new OpenFileDialog()) {
                dialog.Title=T("Elegí ghwor_custom_cache","Choose ghwor_custom_cache");
                dialog.Filter=T("Todos los archivos (*.*)|*.*","All files (*.*)|*.*");
                if(dialog.ShowDialog(this)!=DialogResult.OK) return;
                try {
                    var contentRoot=Path.Combine(ContentRoot(),"41560830","00000002");
                    Directory.CreateDirectory(contentRoot);
                    var destination=Path.Combine(contentRoot,"ghm_custom_cache");
                    // The destination may already exist as a file or a directory; either is backed
                    // up under a timestamped folder in the user root first.
                    if(File.Exists(destination)||Directory.Exists(destination)) {
                        var backupRoot=Path.Combine(UserRoot(),"_Launcher_Backups",DateTime.Now.ToString("yyyyMMdd_HHmmss"),"41560830","00000002","ghm_custom_cache");
                        Directory.CreateDirectory(Path.GetDirectoryName(backupRoot));
                        if(File.Exists(destination)) File.Copy(destination,backupRoot,true); else CopyPath(destination,backupRoot);
                    }
                    // A directory at the destination would block File.Copy, so it is removed
                    // (after the backup above) before copying.
                    if(Directory.Exists(destination)) Directory.Delete(destination,true);
                    File.Copy(dialog.FileName,destination,true);
                    // Marks the cache as manually supplied before the lists are refreshed.
                    SetManualCacheOverride();
                    GHWoRWorSkin.WorBox.Show(this,T("ghm_custom_cache instalado en 41560830\\00000002.\r\n\r\n","ghm_custom_cache installed in 41560830\\00000002.\r\n\r\n")+T("No se inventan aliases ni manifests.","No aliases or manifests are generated."),"Custom cache",MessageBoxButtons.OK,MessageBoxIcon.Information);
                    RefreshDlc(); RefreshCustom();
                } catch(Exception ex) { GHWoRWorSkin.WorBox.Show(this,ex.Message,T("Error instalando custom cache","Error installing custom cache"),MessageBoxButtons.OK,MessageBoxIcon.Error); }
            }
        }

        // ---------------- CUSTOM REGISTRY ----------------

        private string CustomRegistryPath() { return Path.Combine(UserRoot(),"_Launcher_Cache","custom_sources.v31"); }
        /// <summary>
        /// Builds the case-insensitive identity of a registry entry, for example
        /// ("41560830","my_song") becomes "41560830|MY_SONG".
        /// </summary>
        private static string CustomRegistryKey(string titleId,string packageName) { return titleId.ToUpperInvariant()+"|"+packageName.ToUpperInvariant(); }

        /// <summary>
        /// Parses the registry file, one entry per line as TITLEID|base64(UTF-8 package name), and
        /// returns an empty list when the file is missing.
        /// </summary>
        private List<RegisteredCustom> ReadCustomRegistry() {
            var entries=new List<RegisteredCustom>();
            string filePath=CustomRegistryPath();
            if(!File.Exists(filePath)) return entries;
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(string rawLine in File.ReadAllLines(filePath)) {
                string line=rawLine.Trim();
                // Blank lines and lines starting with # are skipped, which is how the header
                // comments written by WriteCustomRegistry are ignored.
                if(line.Length==0 || line.StartsWith("#")) continue;
                // Splitting with a limit of two keeps any later '|' inside the second field, where
                // a base64 decode would then fail.
                string[] parts=line.Split(new[]{'|'},2);
                if(parts.Length!=2) continue;
                string titleId=parts[0].Trim().ToUpperInvariant();
                if(!Regex.IsMatch(titleId,"^[0-9A-F]{8}$")) continue;
                string packageName;
                // Base64 keeps names with '|' or line breaks from breaking the format; a value
                // that isn't valid base64 drops only that line.
                try { packageName=Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Trim())); } catch { continue; }
                if(string.IsNullOrWhiteSpace(packageName)) continue;
                string key=CustomRegistryKey(titleId,packageName);
                // Duplicates that differ only by case collapse to the first occurrence.
                if(!seen.Add(key)) continue;
                entries.Add(new RegisteredCustom{TitleId=titleId,PackageName=packageName});
            }
            return entries;
        }

        /// <summary>
        /// Rewrites the whole registry sorted by title ID and then package name, so the file's line
        /// order does not depend on insertion order.
        /// </summary>
        private void WriteCustomRegistry(List<RegisteredCustom> entries) {
            string filePath=CustomRegistryPath();
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            var lines=new List<string>();
            lines.Add("# GH Metallica Launcher v32 - SOLO CUSTOMS REGISTRADAS");
            lines.Add("# Los DLC oficiales no deben agregarse a esta lista.");
            foreach(var entry in entries.OrderBy(x=>x.TitleId,StringComparer.OrdinalIgnoreCase).ThenBy(x=>x.PackageName,StringComparer.OrdinalIgnoreCase)) {
                // For example, package name abc is stored as YWJj.
                string encoded=Convert.ToBase64String(Encoding.UTF8.GetBytes(entry.PackageName));
                lines.Add(entry.TitleId.ToUpperInvariant()+"|"+encoded);
            }
            // The new content is written to a uniquely named temp file first, so a failed write
            // leaves the old registry intact until the delete-and-move at the end.
            string temporary=filePath+".tmp."+Guid.NewGuid().ToString("N");
            File.WriteAllLines(temporary,lines.ToArray(),new UTF8Encoding(false));
            if(File.Exists(filePath)) File.Delete(filePath);
            File.Move(temporary,filePath);
        }

        /// <summary>
        /// Reads the registry from disk on every call; callers that check many rows should reuse
        /// one returned set rather than calling IsRegisteredCustom per row.
        /// </summary>
        private HashSet<string> RegisteredCustomKeys() {
            var keys=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var entry in ReadCustomRegistry()) keys.Add(CustomRegistryKey(entry.TitleId,entry.PackageName));
            return keys;
        }

        /// <summary>
        /// Each call re-reads the registry file through RegisteredCustomKeys.
        /// </summary>
        private bool IsRegisteredCustom(string titleId,string packageName) { return RegisteredCustomKeys().Contains(CustomRegistryKey(titleId,packageName)); }

        /// <summary>
        /// Adds an entry unless its key is already present. It returns true only when the file was
        /// rewritten, and then marks the custom cache dirty.
        /// </summary>
        private bool RegisterCustom(string titleId,string packageName) {
            var entries=ReadCustomRegistry();
            string key=CustomRegistryKey(titleId,packageName);
            foreach(var item in entries) if(string.Equals(CustomRegistryKey(item.TitleId,item.PackageName),key,StringComparison.OrdinalIgnoreCase)) return false;
            // The title ID is stored upper-case, while the package name keeps the caller's casing.
            entries.Add(new RegisteredCustom{TitleId=titleId.ToUpperInvariant(),PackageName=packageName});
            WriteCustomRegistry(entries);
            MarkCustomCacheDirty();
            return true;
        }

        /// <summary>
        /// Removes every entry whose key matches, ignoring case. It returns false and leaves the
        /// file untouched when nothing matched.
        /// </summary>
        private bool UnregisterCustom(string titleId,string packageName) {
            var entries=ReadCustomRegistry();
            string key=CustomRegistryKey(titleId,packageName);
            int before=entries.Count;
            entries.RemoveAll(item=>string.Equals(CustomRegistryKey(item.TitleId,item.PackageName),key,StringComparison.OrdinalIgnoreCase));
            if(entries.Count==before) return false;
            WriteCustomRegistry(entries);
            MarkCustomCacheDirty();
            return true;
        }

        // ---------------- SELECCIÓN DE FILAS ----------------

        private bool TryGetSelectedContent(out string titleId,out string packageName) {
            // Both outputs get empty strings first, so callers get defined values even on the
            // false paths.
            titleId=""; packageName="";
            // Only the first item of SelectedRows is read; with several rows selected, that is not
            // necessarily the topmost row.
            if(dlcGrid==null || dlcGrid.SelectedRows.Count==0) return false;
            var row=dlcGrid.SelectedRows[0];
            object rawTitle=row.Cells["TitleId"].Value;
            object rawPackage=row.Cells["Package"].Value;
            if(rawTitle==null || rawPackage==null) return false;
            titleId=Convert.ToString(rawTitle).Trim().ToUpperInvariant();
            packageName=Convert.ToString(rawPackage).Trim();
            // Succeeds only for an eight-hex-digit title ID and a non-empty package name.
            return Regex.IsMatch(titleId,"^[0-9A-F]{8}$") && packageName.Length>0;
        }

        /// <summary>
        /// Collects every valid selected row in grid order and drops repeated title/package pairs.
        /// Each one gets the path where its package is expected under Content.
        /// </summary>
        private List<DlcCandidate> GetSelectedContents() {
            var result=new List<DlcCandidate>();
            if(dlcGrid==null || dlcGrid.SelectedRows.Count==0) return result;
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // SelectedRows comes in selection order, so it is sorted by row index to keep the
            // results in display order.
            foreach(DataGridViewRow row in dlcGrid.SelectedRows.Cast<DataGridViewRow>().OrderBy(x=>x.Index).ToList()) {
                object rawTitle=row.Cells["TitleId"].Value;
                object rawPackage=row.Cells["Package"].Value;
                if(rawTitle==null || rawPackage==null) continue;
                string titleId=Convert.ToString(rawTitle).Trim().ToUpperInvariant();
                string packageName=Convert.ToString(rawPackage).Trim();
                if(!Regex.IsMatch(titleId,"^[0-9A-F]{8}$") || packageName.Length==0) continue;
                string key=CustomRegistryKey(titleId,packageName);
                if(!seen.Add(key)) continue;
                result.Add(new DlcCandidate{TitleId=titleId,PackageName=packageName,PackagePath=Path.Combine(ContentRoot(),titleId,"00000002",packageName)});
            }
            return result;
        }

        /// <summary>
        /// Turns a raw package title into a display name: it strips a dlc/bdlc/cdl number prefix,
        /// rewrites "Song (Artist)" as "Song - Artist", and turns _by_ and underscores into spaces.
        /// For example, "dlc12 My Song (Some Band)" becomes "My Song - Some Band".
        /// </summary>
        private static string NormalizeFriendlyContentTitle(string rawTitle,string fallback) {
            string title=(rawTitle??"").Trim();
            // An empty raw title falls back to the trimmed fallback, which then goes through the
            // same clean-up.
            if(title.Length==0) title=(fallback??"").Trim();
            title=Regex.Replace(title,"^(?:b?dlc|cdl)\\d+\\s+","",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant).Trim();
            // The lazy song group with an anchored final parenthesis takes only the last
            // parenthesized part as the artist.
            var songArtist=Regex.Match(title,"^(?<song>.+?)\\s+\\((?<artist>[^()]+)\\)$",RegexOptions.CultureInvariant);
            if(songArtist.Success) {
                string song=songArtist.Groups["song"].Value.Trim();
                string artist=songArtist.Groups["artist"].Value.Trim();
                if(song.Length>0 && artist.Length>0) return song+" - "+artist;
            }
            // For example, my_song_by_some_band becomes "my song - some band".
            if(title.IndexOf("_by_",StringComparison.OrdinalIgnoreCase)>=0) {
                string spaced=Regex.Replace(title,"_by_"," - ",RegexOptions.IgnoreCase);
                spaced=spaced.Replace('_',' ').Trim();
                if(spaced.Length>0) return spaced;
            }
            // Strings of 12 or more hex digits and underscores keep their underscores, so ID-like
            // names are not spaced out.
            if(title.IndexOf('_')>=0 && !Regex.IsMatch(title,"^[A-Fa-f0-9_]{12,}$",RegexOptions.CultureInvariant)) title=title.Replace('_',' ').Trim();
            return title.Length>0?title:fallback;
        }

        /// <summary>
        /// Resolves a friendly name from the STFS package title, using the cleaned package name
        /// when the file is missing, isn't STFS, or reading fails.
        /// </summary>
        private string GetContentDisplayName(string packagePath,string packageName) {
            string fallback=NormalizeFriendlyContentTitle(packageName,packageName);
            if(!File.Exists(packagePath)) return fallback;
            try {
                var info=new FileInfo(packagePath);
                // The cache key includes size and write time, so a replaced or rewritten package
                // is read again instead of showing a stale title.
                string key=info.FullName+"|"+info.Length.ToString(CultureInfo.InvariantCulture)+"|"+info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
                string cached;
                if(dlcDisplayNameCache.TryGetValue(key,out cached)) return cached;
                string title=fallback;
                if(WoRStfsCacheReader.HasStfsMagic(packagePath)) title=NormalizeFriendlyContentTitle(CustomCacheV31.ReadStfsPackageTitle(packagePath),fallback);
                // The cache is simply emptied once it passes 12000 entries, which bounds memory
                // without tracking usage.
                if(dlcDisplayNameCache.Count>12000) dlcDisplayNameCache.Clear();
                dlcDisplayNameCache[key]=title;
                return title;
            } catch { return fallback; }
        }

        /// <summary>
        /// Normalizes CRLF and lone CR to LF before splitting; a trailing newline therefore yields
        /// a final empty element.
        /// </summary>
        private static string[] ReadUtf8Lines(string path) {
            string text=File.ReadAllText(path,Encoding.UTF8);
            return text.Replace("\r\n","\n").Replace("\r","\n").Split(new[]{'\n'});
        }

        /// <summary>
        /// Counts only space characters; tabs end the count, so the YAML helpers treat tab-indented
        /// lines as indent zero.
        /// </summary>
        private static int LeadingSpaces(string line) { int n=0; while(n<line.Length && line[n]==' ') n++; return n; }

        /// <summary>
        /// Returns the text before the first colon with one pair of matching quotes removed, for
        /// example "ghwor": gives ghwor. It returns an empty string for blank lines or a leading
        /// colon.
        /// </summary>
        private static string YamlKeyFromLine(string line) {
            if(string.IsNullOrWhiteSpace(line)) return "";
            string t=line.Trim();
            int colon=t.IndexOf(':');
            if(colon<=0) return "";
            string key=t.Substring(0,colon).Trim();
            if((key.StartsWith("\"") && key.EndsWith("\"")) || (key.StartsWith("'") && key.EndsWith("'"))) key=key.Substring(1,key.Length-2);
            return key;
        }

        /// <summary>
        /// Returns the first key nested exactly two spaces under a top-level section. For "plans:"
        /// followed by "  main:" it returns main. It returns an empty string when the section is
        /// missing or has no such key.
        /// </summary>
        private static string FindFirstYamlChildKey(string[] lines,string section) {
            bool inSection=false; int sectionIndent=-1;
            for(int i=0;i<lines.Length;i++) {
                string raw=lines[i] ?? "";
                string t=raw.Trim();
                if(t.Length==0 || t.StartsWith("#")) continue;
                int indent=LeadingSpaces(raw);
                if(!inSection) {
                    // Only an unindented line that is exactly section: opens the section; a line
                    // like plans: {} does not.
                    if(indent==0 && string.Equals(t,section+":",StringComparison.OrdinalIgnoreCase)) { inSection=true; sectionIndent=indent; }
                    continue;
                }
                // The first non-comment line at indent zero ends the section.
                if(indent<=sectionIndent) break;
                if(indent==sectionIndent+2 && t.EndsWith(":")) {
                    string key=YamlKeyFromLine(t);
                    if(!string.IsNullOrWhiteSpace(key)) return key;
                }
            }
            return "";
        }

        /// <summary>
        /// Walks the top-level targets block and returns the name of the first target that has a
        /// deeper "game:" line with value gh5, wor or ghwor, quoted or not. It returns an empty
        /// string if none does.
        /// </summary>
        private static string FindWoRYamlTarget(string[] lines) {
            bool inTargets=false; int targetsIndent=-1;
            string currentTarget="";
            int currentIndent=-1;
            for(int i=0;i<lines.Length;i++) {
                string raw=lines[i] ?? "";
                string t=raw.Trim();
                if(t.Length==0 || t.StartsWith("#")) continue;
                int indent=LeadingSpaces(raw);
                if(!inTargets) {
                    if(indent==0 && string.Equals(t,"targets:",StringComparison.OrdinalIgnoreCase)) { inTargets=true; targetsIndent=indent; }
                    continue;
                }
                if(indent<=targetsIndent) break;
                if(indent==targetsIndent+2 && t.EndsWith(":")) {
                    currentTarget=YamlKeyFromLine(t);
                    // The current target changes at each two-space key, so a game line is credited
                    // to the nearest target above it.
                    currentIndent=indent;
                    continue;
                }
                if(!string.IsNullOrWhiteSpace(currentTarget) && indent>currentIndent) {
                    var match=Regex.Match(t,"^game\\s*:\\s*['\"]?(gh5|wor|ghwor)['\"]?\\s*$",RegexOptions.IgnoreCase);
                    if(match.Success) return currentTarget;
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the existing GH:WoR target name, or else adds a ghwor_auto target with game gh5
        /// that uses the first plan, writes the file, and returns the name found by re-reading it.
        /// </summary>
        private static string EnsureWoRYamlTarget(string songYml) {
            string[] lines=ReadUtf8Lines(songYml);
            string existing=FindWoRYamlTarget(lines);
            if(!string.IsNullOrWhiteSpace(existing)) return existing;

            string firstPlan=FindFirstYamlChildKey(lines,"plans");
            // A target needs a plan to build from, so a song.yml with no entry under plans cannot
            // be given one.
            if(string.IsNullOrWhiteSpace(firstPlan)) throw new InvalidDataException("Onyx imported the song, but song.yml has no usable plan for a GH:WoR target.");

            var output=new List<string>(lines);
            int targetsLine=-1;
            int targetsEnd=output.Count;
            for(int i=0;i<output.Count;i++) {
                string raw=output[i] ?? "";
                string t=raw.Trim();
                if(LeadingSpaces(raw)==0 && string.Equals(t,"targets:",StringComparison.OrdinalIgnoreCase)) {
                    targetsLine=i;
                    targetsEnd=output.Count;
                    // The targets block ends at the next unindented non-comment line, or at the
                    // end of the file when nothing follows it.
                    for(int j=i+1;j<output.Count;j++) {
                        string rawJ=output[j] ?? "";
                        string tJ=rawJ.Trim();
                        if(tJ.Length>0 && !tJ.StartsWith("#") && LeadingSpaces(rawJ)==0) { targetsEnd=j; break; }
                    }
                    break;
                }
            }

            var insert=new List<string>();
            if(targetsLine<0) {
                // A blank separator is added before a new targets section only when the file
                // doesn't already end with an empty line.
                if(output.Count>0 && !string.IsNullOrWhiteSpace(output[output.Count-1])) output.Add("");
                output.Add("targets:");
                insert.Add("  ghwor_auto:");
                insert.Add("    game: gh5");
                insert.Add("    plan: "+firstPlan);
                output.AddRange(insert);
            } else {
                insert.Add("  ghwor_auto:");
                insert.Add("    game: gh5");
                insert.Add("    plan: "+firstPlan);
                // Inserting at targetsEnd places ghwor_auto after the existing targets and before
                // the next top-level key.
                output.InsertRange(targetsEnd,insert);
            }

            File.WriteAllLines(songYml,output.ToArray(),new UTF8Encoding(false));
            // Re-reading through FindWoRYamlTarget confirms that the written text is recognized
            // the same way as an existing target would be.
            string created=FindWoRYamlTarget(ReadUtf8Lines(songYml));
            if(string.IsNullOrWhiteSpace(created)) throw new InvalidDataException("I could not create the automatic GH:WoR target in song.yml.");
            return created;
        }

        /// <summary>
        /// Prefers song.yml directly in the project root; otherwise it searches all subfolders and
        /// takes the match with the shortest full path, the shallowest candidate in most cases.
        /// </summary>
        private static string FindImportedSongYml(string projectRoot) {
            string direct=Path.Combine(projectRoot,"song.yml");
            if(File.Exists(direct)) return direct;
            var all=Directory.GetFiles(projectRoot,"song.yml",SearchOption.AllDirectories);
            if(all.Length==0) throw new FileNotFoundException("Onyx import finished, but song.yml was not created.");
            return all.OrderBy(x=>x.Length).First();
        }

        /// <summary>
        /// Collects every STFS file under the search root whose title ID equals the custom cache
        /// title ID. It prefers one named ghworlive and otherwise returns the largest file.
        /// </summary>
        private static string FindWoRBuildCandidate(string searchRoot) {
            var found=new List<string>();
            if(Directory.Exists(searchRoot)) {
                foreach(string file in Directory.GetFiles(searchRoot,"*",SearchOption.AllDirectories)) {
                    try {
                        if(!WoRStfsCacheReader.HasStfsMagic(file)) continue;
                        using(var package=new WoRStfsCacheReader(file)) {
                            if(package.TitleId==CustomCacheV31.CacheTitleId) found.Add(file);
                        }
                    } catch { }
                }
            }
            if(found.Count==0) throw new FileNotFoundException("Onyx did not create a GH:WoR LIVE/STFS package (Title ID 41560830).");
            string preferred=found.FirstOrDefault(x=>string.Equals(Path.GetFileName(x),"ghworlive",StringComparison.OrdinalIgnoreCase));
            if(!string.IsNullOrWhiteSpace(preferred)) return preferred;
            // When no file is named ghworlive, the largest matching file by size is chosen.
            return found.OrderByDescending(x=>new FileInfo(x).Length).First();
        }

        private static string AutoImportLogRoot(string userRoot) { return Path.Combine(userRoot,"_Launcher_Logs","AutoCustomImport"); }

        /// <summary>
        /// Writes one timestamped log per call under the user root; any failure is swallowed so
        /// logging can never break an import.
        /// </summary>
        private static void WriteAutoImportLog(string userRoot,string source,string work,string text) {
            try {
                string dir=AutoImportLogRoot(userRoot);
                Directory.CreateDirectory(dir);
                // Millisecond precision keeps logs from quick successive imports from overwriting
                // each other.
                string log=Path.Combine(dir,DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+"_RB3_to_WoR_PERFORMANCE.txt");
                var sb=new StringBuilder();
                sb.AppendLine("GH Metallica Launcher v37 FIX2 - ReXGlue / Xenia Test Lab");
                sb.AppendLine("Source: "+source);
                sb.AppendLine("Work: "+work);
                sb.AppendLine("Date: "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine();
                sb.AppendLine(text??"");
                File.WriteAllText(log,sb.ToString(),new UTF8Encoding(false));
            } catch { }
        }

        /// <summary>
        /// Finds a named target directly under the top-level targets key. It returns its line
        /// index, outputs its indent and the index of the first later non-comment line at that
        /// indent or less (or the line count), and returns -1 with both outputs at -1 when not
        /// found.
        /// </summary>
        private static int FindTargetLine(List<string> lines,string targetName,out int targetIndent,out int targetEnd) {
            targetIndent=-1; targetEnd=-1;
            bool inTargets=false; int targetsIndent=-1;
            for(int i=0;i<lines.Count;i++) {
                string raw=lines[i] ?? "";
                string t=raw.Trim();
                if(t.Length==0 || t.StartsWith("#")) continue;
                int indent=LeadingSpaces(raw);
                if(!inTargets) {
                    if(indent==0 && string.Equals(t,"targets:",StringComparison.OrdinalIgnoreCase)) { inTargets=true; targetsIndent=indent; }
                    continue;
                }
                if(indent<=targetsIndent) break;
                if(indent==targetsIndent+2 && t.EndsWith(":") && string.Equals(YamlKeyFromLine(t),targetName,StringComparison.OrdinalIgnoreCase)) {
                    targetIndent=indent;
                    targetEnd=lines.Count;
                    for(int j=i+1;j<lines.Count;j++) {
                        string rawJ=lines[j] ?? "";
                        string tJ=rawJ.Trim();
                        if(tJ.Length>0 && !tJ.StartsWith("#") && LeadingSpaces(rawJ)<=indent) { targetEnd=j; break; }
                    }
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Sets song-id and cdl to the same positive ID inside the named target, replacing existing
        /// lines or inserting new ones. It then re-reads the file and throws unless both values are
        /// present.
        /// </summary>
        private static void SetWoRYamlSongId(string songYml,string targetName,int dlcId) {
            // Zero and negative IDs are rejected before the file is read.
            if(dlcId<=0) throw new ArgumentOutOfRangeException("dlcId");
            var lines=new List<string>(ReadUtf8Lines(songYml));
            int indent,end;
            int target=FindTargetLine(lines,targetName,out indent,out end);
            if(target<0) throw new InvalidDataException("Could not find the GH:WoR target in song.yml to set song-id/cdl.");
            // Child keys are expected two spaces deeper than the target name, for example six
            // spaces total under a target indented four.
            string prefix=new string(' ',indent+2);
            int songLine=-1, cdlLine=-1;
            int insertAt=target+1;
            for(int i=target+1;i<end;i++) {
                string raw=lines[i] ?? "";
                string t=raw.Trim();
                if(t.Length==0 || t.StartsWith("#")) continue;
                // Only direct children of the target are considered, so nested keys with the same
                // names are ignored.
                if(LeadingSpaces(raw)!=indent+2) continue;
                if(Regex.IsMatch(t,"^song-id\\s*:",RegexOptions.IgnoreCase)) songLine=i;
                if(Regex.IsMatch(t,"^cdl\\s*:",RegexOptions.IgnoreCase)) cdlLine=i;
                // New lines go after the last game or plan line. For example, a target listing
                // game then plan gets song-id and cdl right after plan; with neither, they go
                // right after the target line.
                if(Regex.IsMatch(t,"^(game|plan)\\s*:",RegexOptions.IgnoreCase)) insertAt=i+1;
            }

            // An existing value is overwritten in place, so any old value is replaced rather than
            // left beside the new one.
            if(songLine>=0) lines[songLine]=prefix+"song-id: "+dlcId.ToString(CultureInfo.InvariantCulture);
            if(cdlLine>=0) lines[cdlLine]=prefix+"cdl: "+dlcId.ToString(CultureInfo.InvariantCulture);

            var insert=new List<string>();
            if(songLine<0) insert.Add(prefix+"song-id: "+dlcId.ToString(CultureInfo.InvariantCulture));
            if(cdlLine<0) insert.Add(prefix+"cdl: "+dlcId.ToString(CultureInfo.InvariantCulture));
            if(insert.Count>0) lines.InsertRange(insertAt,insert);
            File.WriteAllLines(songYml,lines.ToArray(),new UTF8Encoding(false));

            // Verificación real: no aceptar falso positivo si Onyx ya había puesto otro cdl.
            string[] check=ReadUtf8Lines(songYml);
            // The expected values are matched exactly on the re-read file, so another number such
            // as 12 will not satisfy a request for 1.
            string songRegex="^song-id\\s*:\\s*"+dlcId.ToString(CultureInfo.InvariantCulture)+"\\s*$";
            string cdlRegex="^cdl\\s*:\\s*"+dlcId.ToString(CultureInfo.InvariantCulture)+"\\s*$";
            bool songOk=false,cdlOk=false;
            // Reusar región del target en el archivo final consultando nuevamente.
            var finalLines=new List<string>(check);
            int fIndent,fEnd;
            // The target is located again because the inserted lines shifted indexes compared with
            // the in-memory list.
            int fTarget=FindTargetLine(finalLines,targetName,out fIndent,out fEnd);
            if(fTarget>=0) {
                for(int i=fTarget+1;i<fEnd;i++) {
                    string raw=finalLines[i] ?? "";
                    if(LeadingSpaces(raw)!=fIndent+2) continue;
                    string t=raw.Trim();
                    if(Regex.IsMatch(t,songRegex,RegexOptions.IgnoreCase)) songOk=true;
                    if(Regex.IsMatch(t,cdlRegex,RegexOptions.IgnoreCase)) cdlOk=true;
                }
            }
            // Both keys must carry the requested ID; a missing target in the re-read file also
            // ends here.
            if(!songOk || !cdlOk) throw new InvalidDataException("song.yml did not retain the requested GH:WoR song-id/cdl.");
        }
    }
}
