/*
 * Main launcher window. The constructor derives every file path from the root folder and reads two
 * launcher-only preferences, UI language and background, from a key=value .ini file that is
 * separate from the TOML runtime configuration. It then applies the theme, loads the TOML file and
 * the wallpaper, builds all tabs, and calls LoadState. A change of language or background saves
 * the preference and restarts the launcher instead of rebuilding controls in place. Every
 * user-facing string goes through T, which picks the Spanish or English text from uiLanguageCode.
 */
using System.Drawing; using System.Collections.Generic; using System.Text; using System.IO; using System.IO.Compression; using System.Threading; using System.Diagnostics; using System.Security.Cryptography; using System; using System.Windows.Forms; using System.Reflection; namespace GHWoRLauncherNative { sealed partial class LauncherForm : Form {
    /// <summary>
    /// Shown to the user by RestoreRexGlueStablePreset as the baseline identifier.
    /// </summary>
    const string RexStablePresetId = "F152ECFCC7BB172CEF58B22820B82E9E653E42F1C95B16F115243257008B8BAC";
    const string CustomCacheStateVersion = "32_FIX15_USER_BASELINE";
    const string AutoVenueVersion = "36_FIX4_RB3_WOR_SAFE_CAMERA_REMAP_NO_BODY_LOOPS";
    /// <summary>
    /// root comes from the constructor argument, and the other paths are fixed file names inside
    /// it. The form owns wallpaper and disposes it in Dispose.
    /// </summary>
    readonly string root,cfgPath,gameExe,launcherSettingsPath; readonly TomlFile cfg; readonly Image wallpaper;
    string uiLanguageCode; string backgroundId;
    DarkTabControl tabs; DarkComboBox launcherLanguage; DarkComboBox launcherBackground; DarkComboBox language; DarkTextBox hz; DarkCheckBox vsync; DarkComboBox outputRes,internalScale,aa; DarkTextBox width,height; DarkCheckBox fullscreen; DarkSlider fxaa,history; Label fxaaValue,historyValue; DarkCheckBox rexTearing;
    DarkComboBox keyboardInstrument; FlowLayoutPanel keyPanel;
    /// <summary>
    /// Binding lookups ignore case, so keys that differ only in letter case map to one entry.
    /// </summary>
    readonly Dictionary<string,int> keyBindings=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase); readonly List<string> keyBindingOrder=new List<string>(); bool keyBindingsLoaded=false;
    DarkCheckBox joyEnabled; DarkComboBox joyInstrument; DarkTextBox joyName,joyGuid,joyInstance,joyThreshold; FlowLayoutPanel joyPanel;
    readonly Dictionary<string,DarkTextBox> joyBindingBoxes=new Dictionary<string,DarkTextBox>(StringComparer.OrdinalIgnoreCase); readonly Dictionary<string,string> joyBindings=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); readonly List<string> joyBindingOrder=new List<string>(); bool joyBindingsLoaded=false;
    readonly Dictionary<string,DarkTextBox> folderBoxes=new Dictionary<string,DarkTextBox>(StringComparer.OrdinalIgnoreCase); Panel dlcGridHost; DataGridView dlcGrid; VScrollBar dlcScroll; bool dlcScrollSync=false; readonly Dictionary<string,string> dlcDisplayNameCache=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); Label dlcStatus,customStatus,conversionStatus; ProgressBar conversionProgress; readonly object customCacheGate=new object();
    /// <summary>
    /// ORs an extended window style bit into the CreateParams of the form's window, alongside the
    /// double-buffering styles set in the constructor.
    /// </summary>
    protected override CreateParams CreateParams{get{CreateParams cp=base.CreateParams;cp.ExStyle|=0x02000000;return cp;}}
    /// <summary>
    /// Any code other than "es", compared without regard to case and including null, counts as
    /// English.
    /// </summary>
    bool UiEnglish{get{return !string.Equals(uiLanguageCode,"es",StringComparison.OrdinalIgnoreCase);}}
    /// <summary>
    /// Order matters here. Language and background are read before T or Theme are used, the theme
    /// profile is applied before the wallpaper and controls are created, and cfg must exist before
    /// BuildUi, LoadState and the debug menu install read it. A failure to extract the icon is
    /// ignored and leaves the default icon.
    /// </summary>
    public LauncherForm(string rootValue){root=rootValue;cfgPath=Path.Combine(root,"ghm-launcher.toml");gameExe=Path.Combine(root,"GHM.exe");launcherSettingsPath=Path.Combine(root,"GH Metallica Launcher.ini");uiLanguageCode=LoadLauncherUiLanguage();backgroundId=LoadLauncherBackground();Theme.ApplyProfile(backgroundId);cfg=new TomlFile(cfgPath);wallpaper=LoadWallpaper();Text="Guitar Hero: Metallica | Launcher v37 FIX2";try{using(Icon ico=Icon.ExtractAssociatedIcon(Application.ExecutablePath)){if(ico!=null)Icon=(Icon)ico.Clone();}}catch{}StartPosition=FormStartPosition.CenterScreen;ClientSize=new Size(1040,790);MinimumSize=new Size(1000,740);BackColor=Theme.Back;ForeColor=Theme.Text;Font=new Font("Segoe UI",9f);DoubleBuffered=true;SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);BuildUi();LoadState();MetallicaDebugMenu.Install(PathText.Normalize(cfg.Get("game_data_root","")));}
    /// <summary>
    /// Disposes the wallpaper bitmap created by LoadWallpaper only on explicit disposal, then lets
    /// the base class clean up.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing&&wallpaper!=null)wallpaper.Dispose();base.Dispose(disposing);}
    string T(string spanish,string english){return UiEnglish?english:spanish;}
    /// <summary>
    /// Scans key=value lines, matching the key without regard to case, and returns the first
    /// match's trimmed value. Lines without '=' or starting with it are skipped. A missing file or
    /// any read error returns fallback. Example: the line "  UI_Language = en " with key
    /// ui_language gives "en".
    /// </summary>
    string LoadLauncherSetting(string key,string fallback){try{if(File.Exists(launcherSettingsPath)){foreach(string raw in File.ReadAllLines(launcherSettingsPath)){string line=raw.Trim();int sep=line.IndexOf('=');if(sep>0&&string.Equals(line.Substring(0,sep).Trim(),key,StringComparison.OrdinalIgnoreCase))return line.Substring(sep+1).Trim();}}}catch{}return fallback;}
    /// <summary>
    /// Rewrites every line that has the key as key=value, or appends one line if none has it; all
    /// other lines keep their text. The file is written as UTF-8 without a BOM, and I/O errors are
    /// not caught here.
    /// </summary>
    void SaveLauncherSetting(string key,string value){List<string> lines=new List<string>();if(File.Exists(launcherSettingsPath))lines.AddRange(File.ReadAllLines(launcherSettingsPath));bool found=false;for(int i=0;i<lines.Count;i++){string line=lines[i];int sep=line.IndexOf('=');if(sep>0&&string.Equals(line.Substring(0,sep).Trim(),key,StringComparison.OrdinalIgnoreCase)){lines[i]=key+"="+value;found=true;}}if(!found)lines.Add(key+"="+value);File.WriteAllLines(launcherSettingsPath,lines.ToArray(),new UTF8Encoding(false));}
    /// <summary>
    /// Anything other than "es", in any letter case, becomes "en".
    /// </summary>
    string LoadLauncherUiLanguage(){return LoadLauncherSetting("ui_language","es").ToLowerInvariant()=="es"?"es":"en";}
    void SaveLauncherUiLanguage(string code){SaveLauncherSetting("ui_language",code);}
    /// <summary>
    /// Unknown ids fall back to "logo_dark". The three accepted ids are in the same order as the
    /// background combo items in BuildUi and the ids array in ChangeLauncherBackground.
    /// </summary>
    string LoadLauncherBackground(){string id=LoadLauncherSetting("ui_background","logo_dark").ToLowerInvariant();return id=="logo_dark"||id=="warriors"||id=="warriors_dark"?id:"logo_dark";}
    void SaveLauncherBackground(string id){SaveLauncherSetting("ui_background",id);}
    /// <summary>
    /// Combo index 1 means Spanish and any other index English. On No, the combo is set back to the
    /// current language; the resulting SelectedIndexChanged then finds no difference and does
    /// nothing. On Yes, the preference is saved, a new instance starts with the same --root, and
    /// this form closes without calling SaveAll.
    /// </summary>
    void ChangeLauncherLanguage(){if(launcherLanguage==null||launcherLanguage.SelectedIndex<0)return;string selected=launcherLanguage.SelectedIndex==1?"es":"en";if(!string.Equals(selected,uiLanguageCode,StringComparison.OrdinalIgnoreCase)){string question=UiEnglish?"The launcher will restart to apply the interface language.\r\n\r\nUnsaved settings will not be written. Continue?":"El launcher se reiniciará para aplicar el idioma de la interfaz.\r\n\r\nLos cambios sin guardar no se escribirán. ¿Continuar?";if(GHWoRWorSkin.WorBox.Show(this,question,"GH Metallica Launcher",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes){launcherLanguage.SelectedIndex=UiEnglish?0:1;return;}SaveLauncherUiLanguage(selected);Process.Start(new ProcessStartInfo{FileName=Application.ExecutablePath,Arguments="--root=\""+root+"\"",WorkingDirectory=root,UseShellExecute=true});Close();}}
    /// <summary>
    /// The selected index is clamped to 0..2 before the lookup. On No, the combo goes back to the
    /// position of the current id, and the repeated event then does nothing because the ids match.
    /// </summary>
    void ChangeLauncherBackground(){if(launcherBackground==null||launcherBackground.SelectedIndex<0)return;string[] ids=new string[]{"logo_dark","warriors","warriors_dark"};string selected=ids[Math.Max(0,Math.Min(ids.Length-1,launcherBackground.SelectedIndex))];if(!string.Equals(selected,backgroundId,StringComparison.OrdinalIgnoreCase)){string question=T("El launcher se reiniciará para aplicar el fondo y su tema de contraste.\r\n\r\nLos cambios sin guardar no se escribirán. ¿Continuar?","The launcher will restart to apply the background and its contrast theme.\r\n\r\nUnsaved settings will not be written. Continue?");if(GHWoRWorSkin.WorBox.Show(this,question,"GH Metallica Launcher",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes){launcherBackground.SelectedIndex=Array.IndexOf(ids,backgroundId);return;}SaveLauncherBackground(selected);Process.Start(new ProcessStartInfo{FileName=Application.ExecutablePath,Arguments="--root=\""+root+"\"",WorkingDirectory=root,UseShellExecute=true});Close();}}
    /// <summary>
    /// Picks the embedded resource for backgroundId and returns null when it is missing. The image
    /// is copied into a new Bitmap because an Image loaded from a stream needs that stream to stay
    /// open, and this stream is closed here.
    /// </summary>
    Image LoadWallpaper(){string res="GHWoRBackgroundLogo.png"; if(backgroundId=="warriors")res="GHWoRBackgroundWarriors.png"; if(backgroundId=="warriors_dark")res="GHWoRBackgroundWarriorsDark.png"; using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(res)){if(s==null)return null;using(Image original=Image.FromStream(s))return new Bitmap(original);}}
    /// <summary>
    /// Makes a transparent, bold label 22 px tall; callers raise Height for text that wraps.
    /// </summary>
    Label L(string text,int x,int y,int w){Label l=new Label{Text=text,ForeColor=Theme.Text,BackColor=Color.Transparent};l.Font=Theme.Bold(l.Font);l.SetBounds(x,y,w,22);return l;}
    /// <summary>
    /// Builds the header, the tabs and the bottom buttons. Positions are computed from the
    /// ClientSize the constructor sets before calling this, and right or bottom anchors keep those
    /// items in place when the window is resized.
    /// </summary>
    void BuildUi(){
        Label title=new Label{Text="Guitar Hero: Metallica  |  Alpha 8 Full Native",ForeColor=Theme.Text,BackColor=Theme.Back,Font=new Font("Segoe UI",15f,FontStyle.Bold)};title.SetBounds(18,10,650,30);Controls.Add(title);
        Label subtitle=new Label{Text="",ForeColor=Theme.Muted,BackColor=Theme.Back,Font=new Font("Segoe UI",9f,FontStyle.Bold)};subtitle.SetBounds(21,41,650,22);Controls.Add(subtitle);
        Label languageCaption=new Label{Text=T("Idioma del launcher","Launcher language"),ForeColor=Theme.Text,BackColor=Theme.Back,Font=new Font("Segoe UI",9f,FontStyle.Bold),TextAlign=ContentAlignment.MiddleRight};languageCaption.SetBounds(ClientSize.Width-355,16,165,25);languageCaption.Anchor=AnchorStyles.Top|AnchorStyles.Right;Controls.Add(languageCaption);
        launcherLanguage=new DarkComboBox();launcherLanguage.Items.AddRange(new object[]{"English","Español"});launcherLanguage.SetBounds(ClientSize.Width-180,16,160,25);launcherLanguage.Anchor=AnchorStyles.Top|AnchorStyles.Right;launcherLanguage.SelectedIndex=UiEnglish?0:1;launcherLanguage.SelectedIndexChanged+=delegate{ChangeLauncherLanguage();};Controls.Add(launcherLanguage);
        Label backgroundCaption=new Label{Text=T("Fondo del launcher","Launcher background"),ForeColor=Theme.Text,BackColor=Theme.Back,Font=new Font("Segoe UI",9f,FontStyle.Bold),TextAlign=ContentAlignment.MiddleRight};backgroundCaption.SetBounds(ClientSize.Width-355,44,165,25);backgroundCaption.Anchor=AnchorStyles.Top|AnchorStyles.Right;Controls.Add(backgroundCaption);
        // The array order must match the combo items and the ids used by ChangeLauncherBackground;
        // an unknown id selects the first item.
        launcherBackground=new DarkComboBox();launcherBackground.Items.AddRange(new object[]{T("Metallica","Metallica"),T("Metallica claro","Metallica light"),T("Metallica oscuro","Metallica dark")});launcherBackground.SetBounds(ClientSize.Width-180,44,160,25);launcherBackground.Anchor=AnchorStyles.Top|AnchorStyles.Right;int selectedBackground=Array.IndexOf(new string[]{"logo_dark","warriors","warriors_dark"},backgroundId);launcherBackground.SelectedIndex=selectedBackground>=0?selectedBackground:0;launcherBackground.SelectedIndexChanged+=delegate{ChangeLauncherBackground();};Controls.Add(launcherBackground);
        // The tabs take the window minus 18 px side margins and 145 px of header and footer, and
        // are added in this order: Graphics, Controls, Folders, DLC, runtime options.
        tabs=new DarkTabControl();tabs.SetBounds(18,70,ClientSize.Width-36,ClientSize.Height-145);tabs.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom;Controls.Add(tabs);
        tabs.TabPages.Add(BuildGraphicsPage());
        TabPage controls=BuildControlsPage();tabs.TabPages.Add(controls);
        TabPage folders=BuildFoldersPage();tabs.TabPages.Add(folders);tabs.TabPages.Add(BuildDlcPage());
        TabPage rex=BuildRexGluePage();tabs.TabPages.Add(rex);
        // The confirmation is shown only when SaveAll returns true.
        DarkButton save=new DarkButton{Text=T("Guardar","Save")};save.SetBounds(ClientSize.Width-360,ClientSize.Height-58,105,34);save.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;save.Click+=delegate{if(SaveAll())GHWoRWorSkin.WorBox.Show(this,T("Configuración guardada.","Configuration saved."),"GH Metallica Launcher",MessageBoxButtons.OK,MessageBoxIcon.Information);};Controls.Add(save);
        // Launching needs CanLaunch, a successful SaveAll and the export support that the
        // installed content needs (EnsureExportSupportBeforeLaunch). Settings are therefore saved even
        // when GHM.exe turns out to be missing, and the form closes only after StartGame is
        // called.
        DarkButton play=new DarkButton{Text=T("Guardar y jugar","Save & Play")};play.SetBounds(ClientSize.Width-245,ClientSize.Height-58,135,34);play.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;play.Click+=delegate{if(GHWoRWarriorsLauncher.Skin.CanLaunch(this)&&SaveAll()&&EnsureExportSupportBeforeLaunch()){if(!File.Exists(gameExe)){GHWoRWorSkin.WorBox.Show(this,T("No encontré GHM.exe.","GHM.exe was not found."),"GH Metallica Launcher",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}GHWoRWarriorsLauncher.Skin.StartGame(new ProcessStartInfo{FileName=gameExe,WorkingDirectory=root,UseShellExecute=true});Close();}};Controls.Add(play);
        // Opens the TOML file with its shell association; values changed in the launcher are not
        // saved first.
        DarkButton open=new DarkButton{Text=T("Abrir TOML","Open TOML")};open.SetBounds(ClientSize.Width-100,ClientSize.Height-58,82,34);open.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;open.Click+=delegate{Process.Start(new ProcessStartInfo{FileName=cfgPath,UseShellExecute=true});};Controls.Add(open);
    }
    /// <summary>
    /// Builds the Graphics tab: game language and guest refresh settings, output and internal
    /// resolution, post-AA choice with FXAA and history sliders, and a low-end preset button.
    /// </summary>
    WallpaperPage BuildGraphicsPage(){WallpaperPage page=new WallpaperPage(T("Gráficos","Graphics"),wallpaper);
        SectionPanel system=new SectionPanel();system.Caption=T("Sistema / Xbox 360","System / Xbox 360");system.SetBounds(16,14,965,112);system.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;page.Controls.Add(system);
        // The twelve entries correspond to user_language values 1..12, which LoadState maps to
        // indexes 0..11.
        system.Controls.Add(L(T("Idioma del juego","Game language"),18,30,100));language=new DarkComboBox();language.Items.AddRange(new object[]{"English","Japanese","German","French","Spanish","Italian","Korean","Traditional Chinese","Portuguese","Simplified Chinese","Polish","Russian"});language.SetBounds(118,27,190,25);system.Controls.Add(language);
        system.Controls.Add(L("Guest Hz",330,30,80));hz=new DarkTextBox();hz.TextAlign=HorizontalAlignment.Center;hz.SetBounds(400,27,75,25);system.Controls.Add(hz);
        vsync=new DarkCheckBox{Text="VSync"};vsync.SetBounds(495,27,90,25);system.Controls.Add(vsync);
        Label backend=L(T("Backend actual: D3D12 Full Native. Vulkan requiere una build separada.","Current backend: D3D12 Full Native. Vulkan requires a separate build."),18,72,760);system.Controls.Add(backend);

        SectionPanel res=new SectionPanel();res.Caption=T("Resolución","Resolution");res.SetBounds(16,138,965,128);res.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;page.Controls.Add(res);
        // Index 5 is the Custom entry that LoadState falls back to and OutputPresetChanged skips.
        res.Controls.Add(L(T("Salida","Output"),18,30,60));outputRes=new DarkComboBox();outputRes.Items.AddRange(new object[]{"1280x720","1600x900","1920x1080","2560x1440","3840x2160",T("Personalizada","Custom")});outputRes.SetBounds(82,27,145,25);
        outputRes.SelectedIndexChanged+=delegate{OutputPresetChanged();};res.Controls.Add(outputRes);
        width=new DarkTextBox();width.TextAlign=HorizontalAlignment.Center;width.SetBounds(245,27,82,25);res.Controls.Add(width);res.Controls.Add(L("x",337,30,15));height=new DarkTextBox();height.TextAlign=HorizontalAlignment.Center;height.SetBounds(355,27,82,25);res.Controls.Add(height);
        fullscreen=new DarkCheckBox{Text=T("Pantalla completa","Fullscreen")};fullscreen.SetBounds(470,27,175,25);res.Controls.Add(fullscreen);
        // The selected index plus one corresponds to the draw_resolution_scale_x value that
        // LoadState reads.
        res.Controls.Add(L(T("Resolución interna nativa","Native internal resolution"),18,76,180));internalScale=new DarkComboBox();internalScale.Items.AddRange(new object[]{T("1x - 1280x720 interno","1x - 1280x720 internal"),T("2x - 2560x1440 interno (recomendado)","2x - 2560x1440 internal (recommended)"),T("3x - 3840x2160 interno (4K)","3x - 3840x2160 internal (4K)"),T("4x - 5120x2880 interno (5K)","4x - 5120x2880 internal (5K)")});internalScale.SetBounds(190,73,190,25);res.Controls.Add(internalScale);
        Label upscaleNote=L(T("Escalado 1x-4x reparado y validado. 2x = equilibrio; 3x/4x requieren mas GPU.","Internal scaling 1x-4x repaired and validated. 2x = balance; 3x/4x require more GPU."),410,76,500);res.Controls.Add(upscaleNote);

        SectionPanel aaPanel=new SectionPanel();aaPanel.Caption=T("Anti-Aliasing nativo","Native Anti-Aliasing");aaPanel.SetBounds(16,278,965,155);aaPanel.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;page.Controls.Add(aaPanel);
        aaPanel.Controls.Add(L("Post-AA",18,30,70));aa=new DarkComboBox();aa.Items.AddRange(new object[]{"Off",T("FXAA nativo","Native FXAA"),T("TAA nativo (experimental)","Native TAA (experimental)"),T("TXAA-style nativo (experimental)","Native TXAA-style (experimental)")});aa.SetBounds(85,27,250,25);aaPanel.Controls.Add(aa);
        // The percentage labels change only in ValueChanged, so each shows "0%" until its slider
        // value changes.
        aaPanel.Controls.Add(L("FXAA",18,78,55));fxaa=new DarkSlider{Minimum=0,Maximum=100};fxaa.SetBounds(70,74,250,28);aaPanel.Controls.Add(fxaa);fxaaValue=L("0%",330,78,55);aaPanel.Controls.Add(fxaaValue);fxaa.ValueChanged+=delegate{fxaaValue.Text=fxaa.Value+"%";};
        aaPanel.Controls.Add(L("Temporal History",420,78,125));history=new DarkSlider{Minimum=0,Maximum=60};history.SetBounds(545,74,220,28);aaPanel.Controls.Add(history);historyValue=L("0%",775,78,55);aaPanel.Controls.Add(historyValue);history.ValueChanged+=delegate{historyValue.Text=history.Value+"%";};

        DarkButton preset=new DarkButton{Text=T("Preset tostadora / GT 730 xD","Potato preset / GT 730 xD")};preset.SetBounds(16,452,220,34);
        // Selecting "1280x720" already fills width and height through OutputPresetChanged; the
        // explicit assignments give the same values. Only controls change; nothing is saved until
        // Save.
        preset.Click+=delegate{outputRes.SelectedItem="1280x720";width.Text="1280";height.Text="720";internalScale.SelectedIndex=0;aa.SelectedIndex=0;fxaa.Value=0;history.Value=0;hz.Text="60";vsync.Checked=false;};page.Controls.Add(preset);
        Label note=L(T("Modo oscuro real: pestañas, combos, campos y sliders sin superficies blancas.","True dark mode: tabs, combos, fields and sliders with no white surfaces."),260,460,620);page.Controls.Add(note);
        GHWoRModeEmbedded.ModeUi.Attach(page);
        return page;
    }
}}
