/*
 * Hooks into an already running launcher window and extends it. It adds a profile tab that edits
 * the player name in the launcher's TOML config, and it upgrades the launcher's DLC grid with
 * titles read from package headers plus a context menu that reveals a package in Explorer.
 * Bootstrap subscribes to Application.Idle, and the first idle pass that finds the launcher form
 * runs AddProfileTab and then AddDlcEnhancements before unsubscribing, whether or not they
 * succeed. Both steps reach the launcher's private members (wallpaper, cfg, dlcGrid, ContentRoot)
 * by reflection and throw when those members are missing. Titles come from GetFriendlyDlcTitle,
 * which caches parsed results in a static dictionary keyed by file path, size and write time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GHWoRWorSkin;

namespace GHWoRProfileR3 {
    public static class ProfileExtension {
        /// <summary>
        /// Set once integration has been attempted, on success or failure, so later idle events
        /// return at once.
        /// </summary>
        static bool integrated;
        /// <summary>
        /// Guards Bootstrap so repeated calls subscribe the idle handler only once.
        /// </summary>
        static bool started;
        /// <summary>
        /// The grid captured by AddDlcEnhancements; the context-menu handlers read its CurrentRow.
        /// </summary>
        static DataGridView dlcList;
        /// <summary>
        /// True while a refresh posted through BeginInvoke is pending, so further requests are
        /// dropped until that refresh starts.
        /// </summary>
        static bool dlcRefreshQueued;
        /// <summary>
        /// Keys look like "fullpath|length|ticks" and compare case-insensitively. Empty titles are
        /// cached too, so an unnamed file is not parsed again until its size or write time changes.
        /// </summary>
        static readonly Dictionary<string, string> dlcHeaderCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Integration is deferred to Application.Idle, where the open forms are scanned; a second
        /// call does nothing.
        /// </summary>
        public static void Bootstrap() {
            if (started) return;
            started = true;
            Application.Idle += OnApplicationIdle;
        }

        /// <summary>
        /// Writes the full exception text to GHM_Launcher_Error.log in the base directory and then
        /// shows it. Each step has its own empty catch, so a failed write does not stop the dialog
        /// and nothing escapes the idle handler.
        /// </summary>
        static void ReportFatal(Exception ex) {
            try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"GHM_Launcher_Error.log"),ex.ToString(),Encoding.UTF8); } catch {}
            try { WorBox.Show(ex.ToString(),"Alpha 2 Perfil",MessageBoxButtons.OK,MessageBoxIcon.Error); } catch {}
        }

        static void OnApplicationIdle(object sender, EventArgs e) {
            if (integrated) return;
            foreach (Form form in Application.OpenForms) {
                // Matching is an ordinal, case-sensitive check on the suffix of the full type
                // name; all other open forms are skipped.
                if (!form.GetType().FullName.EndsWith(".LauncherForm", StringComparison.Ordinal)) continue;
                // Both branches unsubscribe, so integration is tried only once. If AddProfileTab
                // succeeds and AddDlcEnhancements throws, the new tab stays and the error is
                // reported.
                try { AddProfileTab(form); AddDlcEnhancements(form); integrated=true; Application.Idle -= OnApplicationIdle; return; }
                catch (Exception ex) { integrated=true; Application.Idle -= OnApplicationIdle; ReportFatal(ex); return; }
            }
        }

        static void AddProfileTab(Form form) {
            // FindTabs returns the first TabControl with at least three pages; without one the
            // whole integration fails.
            TabControl tabs = FindTabs(form);
            if (tabs == null) throw new InvalidOperationException("No se encontro el control de pestanas del launcher.");
            // Spanish text is used unless Polish.IsEnglish is true.
            bool spanish=!Polish.IsEnglish;
            foreach (Label lab in FindLabels(form)) {
                if (lab.Text.Contains("Alpha 8 Full Native")) lab.Text=lab.Text.Replace("Alpha 8 Full Native","Alpha 2");
                // Backend labels are hidden rather than removed, and their prefixes match
                // case-insensitively.
                if (lab.Text.StartsWith("Backend actual:",StringComparison.OrdinalIgnoreCase) || lab.Text.StartsWith("Current backend:",StringComparison.OrdinalIgnoreCase)) lab.Visible=false;
            }
            form.Text="Guitar Hero: Metallica | Alpha 2";
            // Any failure here keeps the form's current icon.
            try { string exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"GH Metallica Launcher.exe"); if(File.Exists(exe)) form.Icon=Icon.ExtractAssociatedIcon(exe); } catch {}

            string root=AppDomain.CurrentDomain.BaseDirectory;
            string tomlPath=Path.Combine(root,"ghm-launcher.toml");
            Image wallpaper=null;
            // Stays null when the field is missing or does not hold an Image.
            try { FieldInfo wallpaperField=form.GetType().GetField("wallpaper",BindingFlags.Instance|BindingFlags.NonPublic); if(wallpaperField!=null) wallpaper=wallpaperField.GetValue(form) as Image; } catch {}

            TabPage tab=null;
            try {
                // Prefers the launcher's own page type, built with (title, wallpaper). Any
                // exception or a result that is not a TabPage falls back to a plain TabPage below.
                Type pageType=form.GetType().Assembly.GetType("GHWoRLauncherNative.WallpaperPage",false);
                if(pageType!=null) tab=Activator.CreateInstance(pageType, new object[]{(spanish?"Perfil":"Profile"),wallpaper}) as TabPage;
            } catch {}
            if(tab==null) tab=new TabPage(spanish ? "Perfil" : "Profile");

            tab.BackColor=Color.FromArgb(16,12,11);
            tab.ForeColor=Color.White;
            tab.AutoScroll=true;
            tabs.TabPages.Add(tab);

            Panel panel=new Panel(); panel.SetBounds(16,18,925,270); panel.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; panel.BackColor=Color.FromArgb(20,17,15);
            panel.Paint+=(_o,pe)=>ControlPaint.DrawBorder(pe.Graphics,panel.ClientRectangle,Color.FromArgb(210,110,49),ButtonBorderStyle.Solid);
            tab.Controls.Add(panel);

            Label title=NewLabel(spanish?"Perfil del jugador":"Player profile",21,17,460,30,true); panel.Controls.Add(title);
            panel.Controls.Add(NewLabel(spanish?"Nombre que muestra Guitar Hero:":"Name shown in Guitar Hero:",24,65,340,25,false));
            // MaxLength counts characters while the save check counts UTF-8 bytes. For example,
            // eight accented letters of two bytes each fit the box (8 chars) but are 16 bytes and
            // get rejected on save.
            TextBox nameBox=new TextBox(); nameBox.SetBounds(24,97,330,27); nameBox.BackColor=Color.FromArgb(15,15,15); nameBox.ForeColor=Color.White; nameBox.BorderStyle=BorderStyle.FixedSingle; nameBox.Font=new Font("Segoe UI",11F,FontStyle.Regular); nameBox.MaxLength=15; nameBox.Text=GetNameFromToml(tomlPath); panel.Controls.Add(nameBox);
            Label hint=NewLabel(spanish?"Maximo: 15 bytes UTF-8. El nombre se aplica al reiniciar el juego.":"Maximum: 15 UTF-8 bytes. The name applies after restarting the game.",24,136,845,25,false); hint.ForeColor=Color.FromArgb(220,218,209); panel.Controls.Add(hint);
            // The XUID is only displayed here; the save handler never writes it. The fallback text
            // appears when the file or the key is missing.
            string xuid=GetKeyFromToml(tomlPath,"user_profile_xuid",Polish.IsEnglish?"(unchanged)":"(sin modificar)"); Label xuidLabel=NewLabel((spanish?"XUID actual (se conserva): ":"Current XUID (preserved): ")+xuid,24,168,850,25,false); xuidLabel.ForeColor=Color.FromArgb(211,207,203); panel.Controls.Add(xuidLabel);

            Button saveButton=new Button(); saveButton.SetBounds(24,205,190,36); saveButton.FlatStyle=FlatStyle.Flat; saveButton.FlatAppearance.BorderColor=Color.FromArgb(224,105,39); saveButton.BackColor=Color.FromArgb(40,23,16); saveButton.ForeColor=Color.White; saveButton.Font=new Font("Segoe UI",9.5F,FontStyle.Bold); saveButton.Text=spanish?"Guardar perfil":"Save profile"; panel.Controls.Add(saveButton);
            Label status=NewLabel("",225,210,660,36,false); status.ForeColor=Color.FromArgb(180,230,178); panel.Controls.Add(status);

            // The order is: validate the name, locate the launcher's cfg by reflection, call Set
            // then Save, then read the file back to verify. Failures show the InnerException of a
            // TargetInvocationException, so errors from Set or Save appear with their own message.
            saveButton.Click+=(_a,_b)=>{
                try {
                    string newName=nameBox.Text.Trim();
                    // Trimming comes first, so both the empty check and the byte limit apply to
                    // the trimmed name. Quotes, backslashes and line breaks are refused because
                    // the name is written inside a quoted string.
                    if(newName.Length==0||Encoding.UTF8.GetByteCount(newName)>15||newName.IndexOfAny(new[]{'\r','\n','\\','"','\0'})>=0) throw new ArgumentException(spanish?"Usa de 1 a 15 bytes, sin comillas ni barras invertidas.":"Use 1 to 15 bytes, without quotes or backslashes.");
                    // Also rejects other control characters such as tab, which the list above does
                    // not include.
                    foreach(char c in newName) if(char.IsControl(c)) throw new ArgumentException("Caracter de control no permitido.");
                    if(!File.Exists(tomlPath)) throw new FileNotFoundException("No existe ghm-launcher.toml",tomlPath);

                    // Writes go through the launcher's loaded cfg object, which must expose public
                    // instance Set and Save methods.
                    FieldInfo cfgField=form.GetType().GetField("cfg",BindingFlags.Instance|BindingFlags.NonPublic);
                    if(cfgField==null) throw new InvalidOperationException("No se encontro el TOML interno del launcher.");
                    object cfg=cfgField.GetValue(form);
                    if(cfg==null) throw new InvalidOperationException("No se encontro la configuracion cargada.");
                    MethodInfo setMethod=cfg.GetType().GetMethod("Set",BindingFlags.Instance|BindingFlags.Public);
                    MethodInfo saveMethod=cfg.GetType().GetMethod("Save",BindingFlags.Instance|BindingFlags.Public);
                    if(setMethod==null||saveMethod==null) throw new InvalidOperationException("El launcher no tiene Set/Save.");
                    // The value is passed already wrapped in double quotes, and the checks above
                    // keep the name from closing or escaping that string early.
                    setMethod.Invoke(cfg,new object[]{"user_profile_name","\""+newName+"\""});
                    saveMethod.Invoke(cfg,null);
                    // GetKeyFromToml strips the surrounding quotes, so the value read back is
                    // compared with the bare name; a mismatch counts as a failed save.
                    if(GetKeyFromToml(tomlPath,"user_profile_name","")!=newName) throw new IOException("El nombre no quedo guardado correctamente.");
                    status.Text = spanish ? "Perfil guardado. Abri el juego para ver el nombre." : "Profile saved. Start the game to see your name.";
                }
                catch(Exception ex) { Exception shown=ex is TargetInvocationException && ex.InnerException!=null?ex.InnerException:ex; status.Text = spanish ? "No se pudo guardar el perfil." : "Could not save the profile."; WorBox.Show(shown.Message,"Alpha 2 Perfil",MessageBoxButtons.OK,MessageBoxIcon.Error); }
            };
        }

        /// <summary>
        /// Checks the dlcGrid field, the ContentRoot method and the Display, Package and TitleId
        /// columns before changing anything. On a mismatch it throws and leaves the grid as the
        /// launcher built it.
        /// </summary>
        static void AddDlcEnhancements(Form form) {
            BindingFlags flags=BindingFlags.Instance|BindingFlags.NonPublic;
            FieldInfo gridField=form.GetType().GetField("dlcGrid",flags);
            MethodInfo contentRootMethod=form.GetType().GetMethod("ContentRoot",flags);
            if(gridField==null || contentRootMethod==null) throw new InvalidOperationException("El launcher no expone la lista DLC esperada; no se altera su interfaz.");
            DataGridView grid=gridField.GetValue(form) as DataGridView;
            if(grid==null || !grid.Columns.Contains("Display") || !grid.Columns.Contains("Package") || !grid.Columns.Contains("TitleId")) throw new InvalidOperationException("La tabla DLC no coincide con la version auditada.");
            string contentRoot=contentRootMethod.Invoke(form,null) as string;
            if(string.IsNullOrEmpty(contentRoot)) throw new InvalidOperationException("No se pudo determinar el ContentRoot desde el launcher.");

            dlcList=grid;
            // Changes only the formatted text of the Display column; the cell's stored value stays
            // as the launcher set it. The lookup runs on every format pass, so the title cache
            // keeps repeats cheap.
            grid.CellFormatting+=(sender,e)=>{
                if(e.RowIndex<0 || e.ColumnIndex!=grid.Columns["Display"].Index) return;
                try {
                    DataGridViewRow row=grid.Rows[e.RowIndex];
                    if(row.IsNewRow) return;
                    string packagePath=PathForDlcRow(row,contentRoot);
                    if(string.IsNullOrEmpty(packagePath)) return;
                    string package=Convert.ToString(row.Cells["Package"].Value)??"";
                    string titleId=Convert.ToString(row.Cells["TitleId"].Value)??"";
                    // For example, root C:\c, TitleId 0000ABCD and package P1 give
                    // C:\c\0000ABCD\Headers\00000002\P1.header.
                    string headerPath=Path.Combine(contentRoot,titleId,"Headers","00000002",package+".header");
                    string title=GetFriendlyDlcTitle(packagePath,headerPath);
                    if(!string.IsNullOrEmpty(title)) {
                        e.Value=title;
                        e.FormattingApplied=true;
                        string tip=title+"\nID: "+package;
                        // The tooltip is assigned only when its text differs from the current one.
                        if(row.Cells["Display"].ToolTipText!=tip) row.Cells["Display"].ToolTipText=tip;
                    }
                } catch {}
            };
            // Runs once at integration time, so the log covers only the rows present at that
            // moment.
            CaptureDlcNameDiagnostics(grid,contentRoot);

            ContextMenuStrip dlcMenu=new ContextMenuStrip();
            ToolStripMenuItem locate=new ToolStripMenuItem("Ir al archivo en la carpeta");
            locate.Click+=(_a,_b)=>{
                try {
                    if(dlcList!=null && dlcList.CurrentRow!=null) {
                        string path=PathForDlcRow(dlcList.CurrentRow,contentRoot);
                        if(string.IsNullOrEmpty(path) || (!File.Exists(path) && !Directory.Exists(path))) throw new FileNotFoundException("Este DLC ya no se encuentra en la ruta registrada.",path);
                        // Explorer's /select switch opens the containing folder with the item
                        // highlighted, and the path is quoted in case it has spaces.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{FileName="explorer.exe",Arguments="/select,\""+path+"\"",UseShellExecute=true});
                    }
                } catch(Exception ex) { WorBox.Show(form,ex.Message,"Localizar DLC",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
            };
            dlcMenu.Items.Add(locate);
            dlcMenu.Opening+=(_a,_b)=>{
                DataGridViewRow row=dlcList==null?null:dlcList.CurrentRow;
                string path=row==null?"":PathForDlcRow(row,contentRoot);
                // An empty path fails both existence checks, so the item is disabled when no valid
                // row is current.
                locate.Enabled=File.Exists(path)||Directory.Exists(path);
            };
            // A right-click makes the clicked row current before the menu opens, so the menu
            // handlers act on that row. A row-header click (column -1) falls back to the Display
            // cell.
            grid.CellMouseDown+=(sender,e)=>{
                if(e.Button==MouseButtons.Right && e.RowIndex>=0) {
                    DataGridViewRow row=grid.Rows[e.RowIndex];
                    if(!row.Selected) { grid.ClearSelection(); row.Selected=true; }
                    if(e.ColumnIndex>=0) grid.CurrentCell=row.Cells[e.ColumnIndex];
                    else grid.CurrentCell=row.Cells["Display"];
                }
            };
            grid.ContextMenuStrip=dlcMenu;
            // Forces a repaint so CellFormatting also applies to rows already on screen.
            grid.Invalidate();
        }

        /// <summary>
        /// Counts named and unnamed rows and logs details for at most the first 12 of each, then
        /// the totals. It overwrites logs\GHM_Launcher_DLC.log, and any failure is swallowed.
        /// </summary>
        static void CaptureDlcNameDiagnostics(DataGridView grid,string contentRoot) {
            try {
                int total=0,named=0,unnamed=0;
                StringBuilder details=new StringBuilder();
                details.AppendLine("GH Metallica Launcher - DLC");
                details.AppendLine("CONTENT_ROOT="+contentRoot);
                foreach(DataGridViewRow row in grid.Rows) {
                    if(row.IsNewRow) continue;
                    total++;
                    string package=Convert.ToString(row.Cells["Package"].Value)??"";
                    string titleId=Convert.ToString(row.Cells["TitleId"].Value)??"";
                    string packagePath=PathForDlcRow(row,contentRoot);
                    string headerPath=Path.Combine(contentRoot,titleId,"Headers","00000002",package+".header");
                    string title=GetFriendlyDlcTitle(packagePath,headerPath);
                    if(string.IsNullOrEmpty(title)) {
                        unnamed++;
                        // Unnamed rows record whether the header and the package exist, to show
                        // which file was missing.
                        if(unnamed<=12) details.AppendLine("SIN_NOMBRE="+titleId+"/"+package+"|HEADER_EXISTS="+File.Exists(headerPath)+"|PACKAGE_EXISTS="+(File.Exists(packagePath)||Directory.Exists(packagePath))+"|HEADER="+headerPath);
                    } else {
                        named++;
                        if(named<=12) details.AppendLine("NOMBRE="+titleId+"/"+package+"|"+title);
                    }
                }
                details.AppendLine("FILAS="+total);
                details.AppendLine("NOMBRES_EN_FILAS="+named);
                details.AppendLine("FALTAN_NOMBRES="+unnamed);
                string logDir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"logs");
                Directory.CreateDirectory(logDir);
                File.WriteAllText(Path.Combine(logDir,"GHM_Launcher_DLC.log"),details.ToString(),Encoding.UTF8);
            } catch {}
        }

        /// <summary>
        /// Returns "" unless TitleId is exactly eight hex digits and the package is a single path
        /// segment. Rejecting ".", "..", slashes and colons keeps the result inside
        /// contentRoot\TitleId\00000002. For example, "0000ABCD" with "P1" gives
        /// root\0000ABCD\00000002\P1, while "..\x" gives "".
        /// </summary>
        static string PathForDlcRow(DataGridViewRow row,string contentRoot) {
            if(row==null || row.IsNewRow) return "";
            string titleId=Convert.ToString(row.Cells["TitleId"].Value)??"";
            string package=Convert.ToString(row.Cells["Package"].Value)??"";
            if(!Regex.IsMatch(titleId,"^[0-9a-fA-F]{8}$") || string.IsNullOrEmpty(package) || package=="." || package==".." || package.IndexOf('/')>=0 || package.IndexOf('\\')>=0 || package.IndexOf(':')>=0) return "";
            return Path.Combine(contentRoot,titleId,"00000002",package);
        }

        /// <summary>
        /// Coalesces requests: one refresh is posted through BeginInvoke, and nothing happens if
        /// the grid has no handle yet. Unlike CellFormatting, this writes the Display values
        /// themselves.
        /// </summary>
        static void QueueDlcNameRefresh(DataGridView grid,string contentRoot) {
            if(dlcRefreshQueued || grid.IsDisposed) return;
            dlcRefreshQueued=true;
            if(!grid.IsHandleCreated) { dlcRefreshQueued=false; return; }
            try {
                grid.BeginInvoke(new Action(()=>{
                    // The flag is cleared as the callback starts, so a request made during the
                    // refresh posts another pass.
                    dlcRefreshQueued=false;
                    if(grid.IsDisposed) return;
                    foreach(DataGridViewRow row in grid.Rows) {
                        if(row.IsNewRow) continue;
                        try {
                            string package=Convert.ToString(row.Cells["Package"].Value)??"";
                            string packagePath=PathForDlcRow(row,contentRoot);
                            if(string.IsNullOrEmpty(packagePath)) continue;
                            string titleId=Convert.ToString(row.Cells["TitleId"].Value)??"";
                            string headerPath=Path.Combine(contentRoot,titleId,"Headers","00000002",package+".header");
                            string title=GetFriendlyDlcTitle(packagePath,headerPath);
                            string current=Convert.ToString(row.Cells["Display"].Value)??"";
                            if(!string.IsNullOrEmpty(title)) {
                                if(!string.Equals(current,title,StringComparison.Ordinal)) row.Cells["Display"].Value=title;
                                row.Cells["Display"].ToolTipText="Paquete: "+package+"\nRuta: "+packagePath;
                            } else if(IsHexPackageId(current)) {
                                row.Cells["Display"].Value="DLC sin nombre en metadatos ("+(row.Index+1)+")";
                                row.Cells["Display"].ToolTipText="No se encontro nombre legible en su cabecera.\nIdentificador: "+package+"\nRuta: "+packagePath;
                            }
                        } catch {}
                    }
                }));
            } catch(InvalidOperationException) { dlcRefreshQueued=false; }
        }

        /// <summary>
        /// Matches 24 to 64 hex characters. A 40-character hex package id matches, while an
        /// 8-character TitleId does not.
        /// </summary>
        static bool IsHexPackageId(string value) {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, "^[0-9a-fA-F]{24,64}$");
        }

        /// <summary>
        /// Prefers the header file over the package and returns "" when neither exists. Exceptions
        /// also return "" and are not cached.
        /// </summary>
        static string GetFriendlyDlcTitle(string packagePath,string headerPath) {
            string source=File.Exists(headerPath) ? headerPath : (File.Exists(packagePath) ? packagePath : null);
            if(source==null) return "";
            try {
                FileInfo info=new FileInfo(source);
                string key=info.FullName+"|"+info.Length.ToString()+"|"+info.LastWriteTimeUtc.Ticks.ToString();
                string cached; if(dlcHeaderCache.TryGetValue(key,out cached)) return cached;
                string title=ReadStfsLocalizedDisplayName(source);
                // The cache is cleared all at once when it reaches 15000 entries rather than
                // trimmed.
                if(dlcHeaderCache.Count>=15000) dlcHeaderCache.Clear();
                dlcHeaderCache[key]=title;
                return title;
            } catch { return ""; }
        }

        /// <summary>
        /// Chooses a layout by length. Files of 328 to 1168 bytes are read as a standalone header,
        /// which needs the exact 8-byte prefix checked below, and the name comes from 256 bytes at
        /// offset 8. Files of 1169 bytes or more need the CON, LIVE or PIRS magic.
        /// </summary>
        static string ReadStfsLocalizedDisplayName(string path) {
            // These share flags let the file be read while another process has it open for writing
            // or deletion.
            using (FileStream s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite | FileShare.Delete)) {
                if(s.Length>=328 && s.Length<1169) {
                    byte[] magic=new byte[8];
                    s.Position=0;
                    if(s.Read(magic,0,magic.Length)!=magic.Length) return "";
                    if(magic[0]!=0||magic[1]!=0||magic[2]!=0||magic[3]!=1||magic[4]!=0||magic[5]!=0||magic[6]!=0||(magic[7]!=1&&magic[7]!=2)) return "";
                    return ReadUtf16BeName(s,8,256);
                }
                if(s.Length<1169) return "";
                byte[] packMagic=new byte[4];
                s.Position=0;
                if(s.Read(packMagic,0,4)!=4) return "";
                if((packMagic[0]!='C'||packMagic[1]!='O'||packMagic[2]!='N'||packMagic[3]!=' ') &&
                   (packMagic[0]!='L'||packMagic[1]!='I'||packMagic[2]!='V'||packMagic[3]!='E') &&
                   (packMagic[0]!='P'||packMagic[1]!='I'||packMagic[2]!='R'||packMagic[3]!='S')) return "";

                // Scans 18 slots of 128 bytes starting at 1041; slot 3, for example, sits at
                // 1041+384=1425. The first non-generic name wins, and the first generic one is
                // kept as a fallback.
                string fallback="";
                for(int i=0; i<18; i++) {
                    long off=1041 + i*128;
                    // Scanning stops at the first slot that would run past the end of the file.
                    if(off + 128 > s.Length) break;
                    string value=ReadUtf16BeName(s,off,128);
                    if(!string.IsNullOrEmpty(value)) {
                        if(!LooksGenericDlcTitle(value)) return value;
                        if(fallback.Length==0) fallback=value;
                    }
                }
                if(fallback.Length>0 && !LooksGenericDlcTitle(fallback)) return fallback;
                // A second block of 18 slots starts at 3345, for example slot 1 at 3473. It is
                // scanned only when the first block gave no usable name.
                for(int i=0; i<18; i++) {
                    long off=3345 + i*128;
                    if(off + 128 > s.Length) break;
                    string value=ReadUtf16BeName(s,off,128);
                    if(!string.IsNullOrEmpty(value) && !LooksGenericDlcTitle(value)) return value;
                }
                return fallback;
            }
        }

        /// <summary>
        /// Reads exactly size bytes, decodes them as big-endian UTF-16, cuts the text at the first
        /// NUL and trims it. It rejects results under two characters, hex ids, any control
        /// character except tab, and text with fewer than two letters or digits. For example, "A1"
        /// passes and "--" gives "".
        /// </summary>
        static string ReadUtf16BeName(FileStream s,long offset,int size) {
            s.Position=offset;
            byte[] raw=new byte[size];
            if(s.Read(raw,0,raw.Length)!=raw.Length) return "";
            string text=Encoding.BigEndianUnicode.GetString(raw);
            int nul=text.IndexOf('\0');
            if(nul>=0) text=text.Substring(0,nul);
            text=text.Trim();
            if(text.Length<2 || text.Length>(size/2) || IsHexPackageId(text)) return "";
            int letters=0;
            foreach(char c in text) { if(char.IsLetterOrDigit(c)) letters++; if(char.IsControl(c) && c!='\t') return ""; }
            return letters>=2 ? text : "";
        }

        /// <summary>
        /// The comparison is on the lowercased, trimmed title against a fixed set of generic names,
        /// plus any title that starts with "content package".
        /// </summary>
        static bool LooksGenericDlcTitle(string title) {
            if(string.IsNullOrEmpty(title)) return true;
            string t=title.ToLowerInvariant().Trim();
            return t=="guitar hero" || t=="guitar hero dlc" || t=="guitar hero world tour" || t=="guitar hero warriors of rock" || t=="downloadable content" || t=="contenido descargable" || t=="dlc" || t.StartsWith("content package");
        }

        /// <summary>
        /// Bold labels use 12.5 pt and regular ones 9.5 pt, both on a transparent background.
        /// </summary>
        static Label NewLabel(string text,int x,int y,int w,int h,bool bold) {
            Label l=new Label(); l.Text=text; l.SetBounds(x,y,w,h); l.ForeColor=Color.White; l.BackColor=Color.Transparent; l.Font=new Font("Segoe UI",bold?12.5F:9.5F,bold?FontStyle.Bold:FontStyle.Regular); return l;
        }
        /// <summary>
        /// Searches depth-first. Tab controls with fewer than three pages are skipped, but their
        /// children are still searched.
        /// </summary>
        static TabControl FindTabs(Control root) {
            TabControl tc=root as TabControl; if(tc!=null && tc.TabPages.Count>=3) return tc;
            foreach(Control c in root.Controls) { TabControl found=FindTabs(c); if(found!=null) return found; }
            return null;
        }
        /// <summary>
        /// Yields labels lazily in depth-first order. AddProfileTab only changes Text and Visible
        /// while enumerating, never the control collections.
        /// </summary>
        static IEnumerable<Label> FindLabels(Control root) {
            Label l=root as Label; if(l!=null) yield return l;
            foreach(Control c in root.Controls) foreach(Label found in FindLabels(c)) yield return found;
        }
        /// <summary>
        /// Shows "User" when the file or key is missing or the value is empty.
        /// </summary>
        static string GetNameFromToml(string path) { string v=GetKeyFromToml(path,"user_profile_name","User"); return v.Length==0?"User":v; }
        /// <summary>
        /// Reads the whole file again on every call and returns the fallback when the file is
        /// missing.
        /// </summary>
        static string GetKeyFromToml(string path,string key,string fallback) {
            if(!File.Exists(path)) return fallback;
            // Multiline match on the first line holding the key. The lazy group plus \s*$ drops
            // trailing spaces, and a trailing # comment is dropped too.
            Match m=Regex.Match(File.ReadAllText(path,Encoding.UTF8), @"(?m)^\s*"+Regex.Escape(key)+@"\s*=\s*(""(?:[^""\\]|\\.)*""|.+?)\s*(?:#.*)?$");
            if(!m.Success) return fallback;
            // Removes only one pair of surrounding quotes and leaves escapes inside unchanged. For
            // example, user_profile_name = "Ana" gives Ana.
            string v=m.Groups[1].Value.Trim(); if(v.Length>=2 && v[0]=='"' && v[v.Length-1]=='"') v=v.Substring(1,v.Length-2); return v;
        }
    }
}
