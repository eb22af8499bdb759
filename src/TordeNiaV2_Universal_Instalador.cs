/*
 * A Windows Forms installer that lists the MetaTrader 5 data folders under the user's roaming
 * application data and lets the user pick one or browse to another MQL5 folder. On install it
 * reads three files from the embedded zip resource and checks each against a stored SHA-256 value.
 * It then copies them into the matching MQL5 subfolders, backing up any file it replaces, and
 * writes a public identity text to the terminal's Files folder and to the shared Common\Files
 * folder. Every path it touches is recorded, so a failure at any step restores backups or deletes
 * new files.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Collections.Generic;

/// <summary>
/// The form owns all state: the combo-box label to MQL5 path map, the expected hashes and the
/// target subfolder for each payload file.
/// </summary>
public sealed class FQPremiumSetup : Form
{
 private TextBox pathText;
 private ComboBox terminalSelect;
 private CheckBox confirm;
 private Label status;
 private ProgressBar progress;
 private Button install;
 /// <summary>
 /// Keys are the exact labels shown in the combo box, so a selected item is turned back into its
 /// MQL5 path by lookup.
 /// </summary>
 private readonly Dictionary<string,string> terminalPaths=new Dictionary<string,string>();
 private readonly Color gold=Color.FromArgb(213,179,93),dark=Color.FromArgb(14,17,23);
 /// <summary>
 /// Uppercase hex SHA-256 values keyed by zip entry name, in the same form Sha returns; the key set
 /// also decides which entries are extracted.
 /// </summary>
 private readonly Dictionary<string,string> hashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
 {{"FQ_ADAM V2.ex5","358EDABCD82071D9FD423AC1CC154FF93161F244067CDF102FA52D282B8955E2"},{"FQ_ADAM_EA_V2.ex5","08D6ABC7F35586D8ABBF8C32E3A533F7E95897EC88CB52665F649768C6804475"},{"libcrypto-1_1-x64.dll","F7C200AA4DCAFD410D844B7AB09257918FE7685870046A49D9333634757EE50B"}};
 /// <summary>
 /// Maps each payload file to its MQL5 subfolder; it must hold the same keys as hashes, because
 /// install copies from the work folder by these names and indexes hashes with them.
 /// </summary>
 private readonly Dictionary<string,string> dirs=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
 {{"FQ_ADAM V2.ex5","Indicators"},{"FQ_ADAM_EA_V2.ex5","Experts"},{"libcrypto-1_1-x64.dll","Libraries"}};

 /// <summary>
 /// BitConverter gives "AB-CD-..." and removing the dashes leaves 64 uppercase hex characters,
 /// matching the stored values.
 /// </summary>
 private static string Sha(byte[] bytes){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");}
 /// <summary>
 /// Any one of three marker files counts as an existing installation, so a folder holding only an
 /// old bootstrap or ID file is still treated as an update.
 /// </summary>
 private bool HasInstallation(string root)
 {
  return File.Exists(Path.Combine(root,"Indicators","FQ_ADAM V2.ex5"))
   || File.Exists(Path.Combine(root,"Files","FQ_V2_LICENSE_BOOTSTRAP.txt"))
   || File.Exists(Path.Combine(root,"Files","FQ_V2_PUBLIC_ID.txt"));
 }
 /// <summary>
 /// Runs on every combo-box change; the placeholder at index 0 is never a key in terminalPaths, so
 /// selecting it clears the path and disables install.
 /// </summary>
 private void UpdateSelectedTerminal()
 {
  string display=terminalSelect.SelectedItem as string;
  string root;
  if(display==null || !terminalPaths.TryGetValue(display,out root))
  {
   pathText.Text="";
   install.Enabled=false;
   return;
  }
  pathText.Text=root;
  bool alreadyInstalled=HasInstallation(root);
  install.Enabled=true;
  status.Text=alreadyInstalled ? "ATUALIZAÇÃO DISPONÍVEL: indicador existente será preservado em backup." : "INSTALAÇÃO DISPONÍVEL: confira o MetaTrader escolhido.";
  status.ForeColor=alreadyInstalled ? Color.Orange : Color.LightGreen;
 }
 /// <summary>
 /// Rebuilds the list from scratch each time, and always ends with the placeholder selected and
 /// install disabled.
 /// </summary>
 private void RefreshTerminals()
 {
  string terminalRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MetaQuotes","Terminal");
  terminalPaths.Clear();
  terminalSelect.Items.Clear();
  terminalSelect.Items.Add("Selecione o MetaTrader 5 de DESTINO...");
  int count=0;
  try
  {
   if(Directory.Exists(terminalRoot))
   {
    foreach(string terminal in Directory.GetDirectories(terminalRoot))
    {
     string mql5Root=Path.Combine(terminal,"MQL5");
     // Only terminal folders whose MQL5 has both Indicators and Experts are listed; others, such
     // as the Common folder, are skipped.
     if(!(Directory.Exists(Path.Combine(mql5Root,"Indicators")) && Directory.Exists(Path.Combine(mql5Root,"Experts"))))continue;
     string label="MetaTrader 5";
     string originFile=Path.Combine(terminal,"origin.txt");
     if(File.Exists(originFile))
     {
      try
      {
       string origin=File.ReadAllText(originFile).Trim();
       // When origin.txt holds a path, the label becomes that path's last folder name; a read
       // error keeps the default label.
       if(origin.Length>0)label=new DirectoryInfo(origin).Name;
      }
      catch{}
     }
     string shortId=new DirectoryInfo(terminal).Name;
     // The folder name is cut to 8 characters for display, so "0123456789AB" becomes "[01234567]"
     // in a label like "MetaTrader 5 [01234567]  -  DISPONÍVEL".
     if(shortId.Length>8)shortId=shortId.Substring(0,8);
     label=label+" ["+shortId+"]" + (HasInstallation(mql5Root)?"  -  JÁ INSTALADO / ATUALIZÁVEL":"  -  DISPONÍVEL");
     terminalPaths[label]=mql5Root;
     terminalSelect.Items.Add(label);
     count++;
    }
   }
  }
  catch{}
  // Setting the index fires SelectedIndexChanged, which runs UpdateSelectedTerminal; the status
  // and enabled state set below then overwrite what it set.
  terminalSelect.SelectedIndex=0;
  if(count==0)status.Text="Nenhum MetaTrader 5 encontrado. Instale um MT5 de teste.";
  else status.Text=count+" MetaTrader(s) encontrado(s). Selecione o destino acima.";
  status.ForeColor=Color.Gainsboro;
  install.Enabled=false;
 }
 private Label AddText(string s,int x,int y,int w,int h,int font,Color color,bool bold)
 {
  Label l=new Label();l.SetBounds(x,y,w,h);l.Text=s;l.ForeColor=color;l.Font=new Font("Segoe UI",font,bold?FontStyle.Bold:FontStyle.Regular);Controls.Add(l);return l;
 }
 private Button AddButton(string s,int x,int y,int w,int h,bool primary)
 {
  Button b=new Button();b.Text=s;b.SetBounds(x,y,w,h);b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderSize=1;b.FlatAppearance.BorderColor=Color.FromArgb(141,113,58);b.BackColor=primary?gold:Color.FromArgb(28,31,38);b.ForeColor=primary?Color.Black:gold;b.Font=new Font("Segoe UI",10,FontStyle.Bold);Controls.Add(b);return b;
 }
 /// <summary>
 /// RefreshTerminals is called last because it writes to status and install and fires the combo
 /// handler, all of which must already exist.
 /// </summary>
 public FQPremiumSetup()
 {
  Text="TordeNia | FQ_ADAM V2";BackColor=dark;ForeColor=Color.Gainsboro;Font=new Font("Segoe UI",10);Width=692;Height=566;
  StartPosition=FormStartPosition.CenterScreen;MaximizeBox=false;FormBorderStyle=FormBorderStyle.FixedDialog;
  AddText("F I N A N C I A L   Q U A N T I C",24,19,640,32,18,gold,true);
  AddText("FQ_ADAM V2",24,67,640,53,29,Color.White,true);
  AddText("INSTALAÇÃO UNIVERSAL (TESTE)  /  METATRADER 5",24,119,640,27,11,gold,true);
  AddText("Escolha qualquer MetaTrader 5; atualizações têm confirmação e backup.",24,158,640,42,10,Color.FromArgb(242,185,106),true);
  AddText("MetaTrader 5 encontrado neste Windows",24,207,640,22,10,Color.Gainsboro,true);
  terminalSelect=new ComboBox();terminalSelect.DropDownStyle=ComboBoxStyle.DropDownList;terminalSelect.BackColor=Color.FromArgb(33,36,43);terminalSelect.ForeColor=Color.White;terminalSelect.FlatStyle=FlatStyle.Flat;terminalSelect.Font=new Font("Segoe UI",10);terminalSelect.SetBounds(24,234,636,34);
  terminalSelect.SelectedIndexChanged+=delegate{UpdateSelectedTerminal();};Controls.Add(terminalSelect);
  AddText("Pasta MQL5 de destino",24,281,640,20,9,Color.Gainsboro,true);
  pathText=new TextBox();pathText.Text="";pathText.SetBounds(24,308,500,31);pathText.BorderStyle=BorderStyle.FixedSingle;pathText.BackColor=Color.FromArgb(33,36,43);pathText.ForeColor=Color.White;pathText.ReadOnly=true;Controls.Add(pathText);
  // A browsed folder enables install without any checks; OnInstall validates the folder before
  // writing anything.
  Button browse=AddButton("ESCOLHER",534,306,126,35,false);browse.Click+=delegate{using(FolderBrowserDialog d=new FolderBrowserDialog()){d.Description="Selecione a pasta de dados MQL5 do MetaTrader 5 que deseja instalar ou atualizar.";d.SelectedPath=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);if(d.ShowDialog(this)==DialogResult.OK){pathText.Text=d.SelectedPath;bool already=HasInstallation(pathText.Text);install.Enabled=true;status.Text=already?"ATUALIZAÇÃO DISPONÍVEL: backup e confirmação obrigatórios.":"Pasta escolhida. O destino será validado antes da instalação.";status.ForeColor=already?Color.Orange:Color.Gainsboro;}}};
  // The checkbox is created checked and hidden, so the guard at the start of OnInstall only blocks
  // if something clears it.
  confirm=new CheckBox();confirm.Text="Instalar o FQ_ADAM V2. Não iniciar negociação automaticamente.";confirm.SetBounds(24,359,640,30);confirm.ForeColor=Color.FromArgb(221,193,126);confirm.Checked=true;confirm.Visible=false;Controls.Add(confirm);
  progress=new ProgressBar();progress.SetBounds(24,387,636,16);progress.Minimum=0;progress.Maximum=100;progress.Style=ProgressBarStyle.Continuous;Controls.Add(progress);
  status=AddText("Localizando instalações MT5...",24,415,630,42,9,Color.Silver,false);
  install=AddButton("INSTALAR FQ_ADAM V2",24,463,279,48,true);install.Click+=OnInstall;
  Button cancel=AddButton("CANCELAR",325,463,151,48,false);cancel.Click+=delegate{Close();};RefreshTerminals();
 }
 /// <summary>
 /// Copies the whole stream into memory so the hash and the written bytes come from one buffer.
 /// </summary>
 private static byte[] ReadBytes(Stream s){using(MemoryStream m=new MemoryStream()){s.CopyTo(m);return m.ToArray();}}
 /// <summary>
 /// Steps run in order: validate the folder, confirm with the user, check the runtime dependency,
 /// verify the payload into a temporary work folder, install, write identity files, then either
 /// close or roll back.
 /// </summary>
 private void OnInstall(object sender,EventArgs e)
 {
  if(!confirm.Checked){MessageBox.Show(this,"Confirme a instalação do FQ_ADAM V2.","TordeNia");return;}
  // Removes surrounding spaces and quotes, as left by a pasted path such as "\"C:\\...\\MQL5\"".
  string root=pathText.Text.Trim().Trim('"');
  if(!Directory.Exists(root) || !string.Equals(new DirectoryInfo(root).Name,"MQL5",StringComparison.OrdinalIgnoreCase)
   || !Directory.Exists(Path.Combine(root,"Indicators")) || !Directory.Exists(Path.Combine(root,"Experts")))
  {
   MessageBox.Show(this,"Selecione a pasta MQL5 do MetaTrader. Use Arquivo > Abrir pasta de dados > MQL5.","Pasta de dados inválida",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;
  }
  string terminalRoot=Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MetaQuotes","Terminal"));
  string selectedMql5=Path.GetFullPath(root);
  // Going up two levels from ...\MetaQuotes\Terminal\X\MQL5 must give exactly the current user's
  // ...\MetaQuotes\Terminal, so a folder under another profile or location is refused.
  string selectedTerminalRoot=Path.GetFullPath(Path.Combine(selectedMql5,"..",".."));
  if(!string.Equals(selectedTerminalRoot,terminalRoot,StringComparison.OrdinalIgnoreCase))
  {
   MessageBox.Show(this,"Execute a instalacao na mesma conta Windows que abre o MetaTrader 5. A identidade segura pertence ao usuario do MT5.","Perfil Windows diferente",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;
  }
  bool alreadyInstalled=HasInstallation(root);
  string message=alreadyInstalled
   ? "Você selecionou um MetaTrader que já possui o FQ_ADAM V2.\n\nInstalar agora SUBSTITUIRÁ o indicador existente pela versão oficial.\nA autorização anterior será preservada em backup; o indicador novo poderá solicitar nova aprovação no ELLADEX Atendimento.\nO EA também será atualizado. Feche o MetaTrader e interrompa operações antes de prosseguir.\n\nDestino: " + root + "\n\nDeseja atualizar e criar backup?"
   : "Confirmar instalação oficial neste MetaTrader?\n\nDestino: " + root + "\n\nO EA também será instalado. Deseja instalar?";
  if(MessageBox.Show(this,message,"TordeNia | Confirmar instalação",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
  try
  {
   // The dependency is checked before any file is touched, so a failure here only shows its
   // message and returns.
   if(!FQVisualCRuntime.Installed())FQVisualCRuntime.Require();
  }
  catch(Exception dependencyError)
  {
   MessageBox.Show(this,dependencyError.Message,"Dependencia Visual C++",MessageBoxButtons.OK,MessageBoxIcon.Error);
   return;
  }
  install.Enabled=false;progress.Value=0;
  // A GUID in "N" format gives a unique work folder name; the finally block deletes it whether
  // install succeeds or fails.
  string work=Path.Combine(root,"Files","FQ_V2_install_"+Guid.NewGuid().ToString("N"));
  // The timestamp down to milliseconds keeps backup folders apart, and the folder is only created
  // once there is something to back up.
  string backup=Path.Combine(root,"Files","FQ_V2_premium_backup_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
  // targets lists every path written or deleted, and originals maps the ones that already existed
  // to their backup copies; the catch block uses both to undo.
  List<string> targets=new List<string>();Dictionary<string,string> originals=new Dictionary<string,string>();
  try
  {
   Directory.CreateDirectory(work);
   int verified=0;
   // All entries are hashed and staged before any MQL5 file is replaced, so a bad payload stops
   // the install with nothing overwritten.
   using(Stream payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("FQPayload"))
   {
    if(payload==null)throw new InvalidDataException("Arquivo incorporado não encontrado.");
    // leaveOpen is true, so the resource stream is closed by the outer using rather than by the
    // archive.
    using(ZipArchive zip=new ZipArchive(payload,ZipArchiveMode.Read,true))
    {
     foreach(KeyValuePair<string,string> item in hashes)
     {
      ZipArchiveEntry entry=zip.GetEntry(item.Key);
      if(entry==null)throw new InvalidDataException("Arquivo faltante: "+item.Key);
      byte[] data;using(Stream s=entry.Open())data=ReadBytes(s);
      if(!string.Equals(Sha(data),item.Value,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Falha na verificação SHA-256: "+item.Key);
      // Progress moves 5+13n, giving 18, 31 and 44 for the three files; DoEvents lets the label
      // and bar repaint during this synchronous loop.
      File.WriteAllBytes(Path.Combine(work,item.Key),data);verified++;progress.Value=5+verified*13;status.Text="Verificando "+item.Key;Application.DoEvents();
     }
    }
   }
   int installed=0;
   foreach(KeyValuePair<string,string> item in dirs)
   {
    string directory=Path.Combine(root,item.Value);Directory.CreateDirectory(directory);
    string target=Path.Combine(directory,item.Key);
    // Existing files are copied aside before being overwritten so the catch block can restore
    // them.
    if(File.Exists(target))
    {
     Directory.CreateDirectory(backup);
     string copy=Path.Combine(backup,item.Key);File.Copy(target,copy,true);originals[target]=copy;
    }
    // The target is recorded before copying, so even a partly written file is restored or deleted
    // on failure.
    targets.Add(target);File.Copy(Path.Combine(work,item.Key),target,true);
    // The installed file is re-hashed from disk to catch a copy that differs from the verified
    // bytes.
    if(!string.Equals(Sha(File.ReadAllBytes(target)),hashes[item.Key],StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Arquivo instalado diferente do original: "+item.Key);
    // Progress continues at 44+18n, giving 62, 80 and 98, before being set to 100 at the end.
    installed++;progress.Value=44+installed*18;status.Text="Instalando "+item.Key;Application.DoEvents();
   }
   status.Text="Preparando identidade segura no Windows…";Application.DoEvents();
   // The same returned text is written to both ID files below and read back with ASCII encoding to
   // confirm it was stored unchanged.
   string generatedPublicId=FQAutoDeviceIdentity.PreparePublicData();
   string visibleIdFile=Path.Combine(root,"Files","FQ_V2_PUBLIC_ID.txt");
   if(File.Exists(visibleIdFile))
   {
    Directory.CreateDirectory(backup);
    string savedVisibleId=Path.Combine(backup,"FQ_V2_PUBLIC_ID.txt");
    File.Copy(visibleIdFile,savedVisibleId,true);originals[visibleIdFile]=savedVisibleId;
   }
   targets.Add(visibleIdFile);
   File.WriteAllText(visibleIdFile,generatedPublicId,new System.Text.ASCIIEncoding());
   if(File.ReadAllText(visibleIdFile,new System.Text.ASCIIEncoding())!=generatedPublicId)throw new IOException("Não foi possível verificar a identidade pública.");

   // Common\Files sits beside the terminal folders under the same roaming path, so the shared copy
   // is visible to every terminal of this user.
   string commonFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MetaQuotes","Terminal","Common","Files");
   Directory.CreateDirectory(commonFolder);
   string sharedIdFile=Path.Combine(commonFolder,"FQ_V2_PUBLIC_ID.txt");
   if(File.Exists(sharedIdFile))
   {
    Directory.CreateDirectory(backup);
    string savedSharedId=Path.Combine(backup,"FQ_V2_PUBLIC_ID_COMMON.txt");
    File.Copy(sharedIdFile,savedSharedId,true);originals[sharedIdFile]=savedSharedId;
   }
   targets.Add(sharedIdFile);
   File.WriteAllText(sharedIdFile,generatedPublicId,new System.Text.ASCIIEncoding());
   if(File.ReadAllText(sharedIdFile,new System.Text.ASCIIEncoding())!=generatedPublicId)throw new IOException("Não foi possível verificar a identidade pública compartilhada.");

   string legacyBootstrap=Path.Combine(root,"Files","FQ_V2_LICENSE_BOOTSTRAP.txt");
   // An old bootstrap file is backed up and deleted; since it is in both targets and originals, a
   // later failure copies it back.
   if(File.Exists(legacyBootstrap))
   {
    Directory.CreateDirectory(backup);
    string savedBootstrap=Path.Combine(backup,"FQ_V2_LICENSE_BOOTSTRAP.txt");
    File.Copy(legacyBootstrap,savedBootstrap,true);originals[legacyBootstrap]=savedBootstrap;
    targets.Add(legacyBootstrap);File.Delete(legacyBootstrap);
   }
   progress.Value=100;status.Text="Arquivos verificados; identidade Windows preparada.";
   // The form closes only after the modal completion dialog is dismissed.
   using(FQCompletion finished=new FQCompletion())finished.ShowDialog(this);Close();
  }
  catch(Exception ex)
  {
   // Each entry is undone on its own, and a failed restore is ignored so the remaining entries are
   // still processed.
   foreach(string target in targets)
   {
    try{if(originals.ContainsKey(target))File.Copy(originals[target],target,true);else if(File.Exists(target))File.Delete(target);}catch{}
   }
   progress.Value=0;status.Text="Instalação não concluída: arquivos restaurados quando possível.";
   MessageBox.Show(this,"Erro na instalação: "+ex.Message,"TordeNia",MessageBoxButtons.OK,MessageBoxIcon.Error);
  }
  finally{try{if(Directory.Exists(work))Directory.Delete(work,true);}catch{}install.Enabled=true;}
 }
 /// <summary>
 /// STAThread is needed for Windows Forms and for dialogs such as FolderBrowserDialog.
 /// </summary>
 [STAThread]public static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new FQPremiumSetup());}
}
