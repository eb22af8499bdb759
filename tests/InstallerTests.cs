/*
 * Exercises the FQPremiumSetup installer window and the FQCompletion window by reading their
 * private fields through reflection and clicking their buttons, on a temporary tree of fake
 * MetaTrader terminals. The constructor builds that tree, points XDG_CONFIG_HOME at it and starts
 * a timer that answers dialogs. Click queues the replies for the dialogs a button will raise,
 * clicks, then pumps messages. Parallel runs are disabled because all tests share the environment
 * variable, the registry value and Application.OpenForms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the installer's window on a made-up %APPDATA% (XDG_CONFIG_HOME under Mono); modal dialogs are answered by a timer.
public sealed class InstallerTests : IDisposable
{
 /// <summary>
 /// Setting or deleting the "Installed" value under this key makes the Visual C++ x64 runtime look
 /// present or absent to the installer.
 /// </summary>
 private const string VcKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
 /// <summary>
 /// A fresh GUID-named root per test instance keeps runs from touching each other's folders.
 /// </summary>
 private readonly string home = Path.Combine(Path.GetTempPath(), "fq_test_" + Guid.NewGuid().ToString("N"));
 private readonly string terminals, a, b;
 private readonly List<string> dialogs = new List<string>();
 /// <summary>
 /// A Windows Forms timer ticks on the UI thread only while messages are pumped, so it fires inside
 /// a modal dialog's loop or during DoEvents.
 /// </summary>
 private readonly Timer answerer = new Timer { Interval = 50 };
 private readonly Queue<DialogResult> replies = new Queue<DialogResult>();

 public InstallerTests()
 {
  terminals = Path.Combine(home, "MetaQuotes", "Terminal");
  // The origin.txt beside this terminal's MQL5 folder names it, which is why the first test
  // expects "Corretora A MT5" while b is listed as plain "MetaTrader 5".
  a = Terminal("AAAA1111BBBB2222"); File.WriteAllText(Path.Combine(a, "..", "origin.txt"), Path.Combine(home, "Corretora A MT5") + "\n");
  // The existing indicator makes b show as already installed, and its "old" content lets a failed
  // install be checked as restored.
  b = Terminal("BBBB3333CCCC4444"); File.WriteAllText(Path.Combine(b, "Indicators", "FQ_ADAM V2.ex5"), "old");
  // This terminal has no Experts folder, and the first test expects it not to be listed.
  Directory.CreateDirectory(Path.Combine(terminals, "CCCC5555", "MQL5", "Indicators"));
  Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
  // Answers each new modal dialog with the next queued reply, or Cancel when none is left, and records its caption and message.
  answerer.Tick += (s, e) =>
  {
   // DialogResult.None skips a form that was already answered but may still be in OpenForms.
   Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && f.DialogResult == DialogResult.None);
   if (d == null) return;
   // If the dialog type has no msgbox_text field, only the caption is recorded.
   FieldInfo text = d.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
   dialogs.Add(d.Text + "\n" + (text == null ? "" : text.GetValue(d)));
   // Setting DialogResult on a modal form closes it and returns that value to the code that showed
   // it.
   d.DialogResult = replies.Count > 0 ? replies.Dequeue() : DialogResult.Cancel;
  };
  answerer.Start();
 }
 public void Dispose() { answerer.Dispose(); Directory.Delete(home, true); }

 private string Terminal(string id)
 {
  string mql5 = Path.Combine(terminals, id, "MQL5");
  Directory.CreateDirectory(Path.Combine(mql5, "Indicators")); Directory.CreateDirectory(Path.Combine(mql5, "Experts"));
  return mql5;
 }
 /// <summary>
 /// Show rather than ShowDialog, so the test keeps control and drives the form itself.
 /// </summary>
 private static FQPremiumSetup Open() { FQPremiumSetup setup = new FQPremiumSetup(); setup.Show(); return setup; }
 /// <summary>
 /// GetField returns null for a wrong name, so a renamed field makes this throw
 /// NullReferenceException.
 /// </summary>
 private static T Field<T>(Form form, string name) { return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
 private static Button ButtonOf(Form form, string text) { return form.Controls.OfType<Button>().Single(x => x.Text == text); }
 private static string Status(Form setup) { return Field<Label>(setup, "status").Text; }
 private static void Choose(Form setup, string label)
 {
  ComboBox list = Field<ComboBox>(setup, "terminalSelect");
  // FindIndex gives -1 when nothing matches, which clears the selection.
  list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(x => x.StartsWith(label));
 }
 private void Click(Form setup, string text, params DialogResult[] answers)
 {
  // Replies are used in the order the dialogs appear, and clearing the record means assertions see
  // only this click's dialogs.
  dialogs.Clear(); replies.Clear(); foreach (DialogResult r in answers) replies.Enqueue(r);
  ButtonOf(setup, text).PerformClick();
  Application.DoEvents();
 }
 /// <summary>
 /// Sorting makes two snapshots comparable element by element.
 /// </summary>
 private string[] Files() { return Directory.GetFiles(home, "*", SearchOption.AllDirectories).OrderBy(x => x).ToArray(); }
 private static void SetVisualC(bool installed)
 {
  // Registry.SetValue creates the key if it is missing; both branches need write access to
  // HKEY_LOCAL_MACHINE.
  if (installed) Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + VcKey, "Installed", 1);
  else using (RegistryKey key = Registry.LocalMachine.OpenSubKey(VcKey, true)) if (key != null) key.DeleteValue("Installed", false);
 }

 [Fact]
 public void StartListsOnlyMql5TerminalsAndCancelCloses()
 {
  FQPremiumSetup setup = Open();
  // The sort key "" puts the placeholder first whatever its position in the list.
  Assert.Equal(new[] { "Selecione o MetaTrader 5 de DESTINO...", "Corretora A MT5 [AAAA1111]  -  DISPONÍVEL", "MetaTrader 5 [BBBB3333]  -  JÁ INSTALADO / ATUALIZÁVEL" },
   Field<ComboBox>(setup, "terminalSelect").Items.Cast<string>().OrderBy(x => x.StartsWith("Selecione") ? "" : x));
  Assert.Equal("2 MetaTrader(s) encontrado(s). Selecione o destino acima.", Status(setup));
  Assert.False(Field<Button>(setup, "install").Enabled);
  Click(setup, "CANCELAR");
  Assert.True(setup.IsDisposed);

  Directory.Delete(terminals, true);
  using (setup = Open()) Assert.StartsWith("Nenhum MetaTrader 5 encontrado", Status(setup));
 }

 [Fact]
 public void ChoosingListedTerminalFillsPathAndEnablesInstall()
 {
  using (FQPremiumSetup setup = Open())
  {
   Choose(setup, "Corretora A");
   Assert.Equal(a, Field<TextBox>(setup, "pathText").Text);
   Assert.True(Field<Button>(setup, "install").Enabled);
   Assert.StartsWith("INSTALAÇÃO DISPONÍVEL", Status(setup));
   Choose(setup, "MetaTrader 5 [BBBB3333]");
   Assert.Equal(b, Field<TextBox>(setup, "pathText").Text);
   Assert.StartsWith("ATUALIZAÇÃO DISPONÍVEL", Status(setup));
   Choose(setup, "Selecione");
   Assert.Equal("", Field<TextBox>(setup, "pathText").Text);
   Assert.False(Field<Button>(setup, "install").Enabled);
  }
 }

 [Fact]
 public void BrowsedFolderIsTakenButInstallRejectsNonMql5Folder()
 {
  using (FQPremiumSetup setup = Open())
  {
   string[] before = Files();
   // OK accepts the folder dialog's initial selection, which the test expects to be the temp root.
   Click(setup, "ESCOLHER", DialogResult.OK);
   Assert.Equal(home, Field<TextBox>(setup, "pathText").Text);
   Assert.StartsWith("Pasta escolhida.", Status(setup));
   Click(setup, "INSTALAR FQ_ADAM V2");
   Assert.Equal(new[] { "Pasta de dados inválida\nSelecione a pasta MQL5 do MetaTrader. Use Arquivo > Abrir pasta de dados > MQL5." }, dialogs);
   Assert.Equal(before, Files());
  }
 }

 [Fact]
 public void InstallStopsAtPayloadCheckAndRestores()
 {
  using (FQPremiumSetup setup = Open())
  {
   string[] before = Files();
   SetVisualC(true);
   try
   {
    Choose(setup, "MetaTrader 5 [BBBB3333]");
    // Yes confirms; the error that follows gets Cancel from the empty queue.
    Click(setup, "INSTALAR FQ_ADAM V2", DialogResult.Yes);
    Assert.Equal("TordeNia | Confirmar instalação", dialogs[0].Split('\n')[0]);
    // The install reaches its hash check and stops there, leaving the old indicator, the file list
    // and the Files folder as they were.
    Assert.Equal("TordeNia\nErro na instalação: Falha na verificação SHA-256: FQ_ADAM V2.ex5", dialogs[1]);
    Assert.StartsWith("Instalação não concluída:", Status(setup));
    Assert.Equal("old", File.ReadAllText(Path.Combine(b, "Indicators", "FQ_ADAM V2.ex5")));
    Assert.Equal(before, Files());
    Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(b, "Files")));

    // An MQL5 folder outside this user's terminal root belongs to another Windows profile.
    string other = Path.Combine(home, "Other", "MQL5");
    Directory.CreateDirectory(Path.Combine(other, "Indicators")); Directory.CreateDirectory(Path.Combine(other, "Experts"));
    // Writing the path box directly bypasses the terminal list.
    Field<TextBox>(setup, "pathText").Text = other;
    Click(setup, "INSTALAR FQ_ADAM V2");
    Assert.Equal("Perfil Windows diferente", dialogs.Single().Split('\n')[0]);

    Choose(setup, "Corretora A");
    Click(setup, "INSTALAR FQ_ADAM V2", DialogResult.No);
    Assert.Equal("TordeNia | Confirmar instalação", dialogs.Single().Split('\n')[0]);
    Assert.False(Directory.Exists(Path.Combine(a, "Files")));
   }
   finally { SetVisualC(false); }

   // Without the runtime the download is offered; declining it cancels before anything is written.
   Click(setup, "INSTALAR FQ_ADAM V2", DialogResult.Yes, DialogResult.No);
   // The dialogs are the confirmation, the dependency offer answered No, and the cancellation
   // notice.
   Assert.Equal(3, dialogs.Count);
   Assert.StartsWith("TordeNia - Dependencia\n", dialogs[1]);
   Assert.Equal("Dependencia Visual C++\nInstalacao cancelada: Microsoft Visual C++ x64 necessario.", dialogs[2]);
   Assert.False(Directory.Exists(Path.Combine(a, "Files")));
  }
 }

 [Fact]
 public void CompletionAnimatesThenFinalizarCloses()
 {
  FQCompletion done = new FQCompletion();
  done.Show();
  // The loop waits until the animation has started and its timer has stopped, with a 20-second
  // limit so a stuck animation fails the assertions rather than hanging the run.
  Timer animation = Field<Timer>(done, "timer");
  DateTime limit = DateTime.Now.AddSeconds(20);
  while ((Field<int>(done, "frame") == 0 || animation.Enabled) && DateTime.Now < limit) Application.DoEvents();
  Assert.False(animation.Enabled);
  // 86 is the frame count the test expects once the animation ends.
  Assert.Equal(86, Field<int>(done, "frame"));
  Click(done, "FINALIZAR");
  Assert.True(done.IsDisposed);
 }
}
