/*
 * Checks for and installs the x64 Visual C++ runtime, creates a persistent device identity key,
 * and shows an animated completion dialog. FQVisualCRuntime reads a registry flag. After the user
 * agrees, it downloads the redistributable, checks its Authenticode signature through PowerShell,
 * runs it elevated and reads the flag again. FQAutoDeviceIdentity opens or creates a persisted
 * ECDSA P-256 key and returns a text record with the public blob and a hash-derived device ID.
 * FQCompletion's timer advances a frame counter that drives all the drawing in PaintStage.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

public static class FQVisualCRuntime
{
    /// <summary>
    /// Returns true only when the key exists and its Installed value converts to 1. A missing key,
    /// a missing value (read as 0) or any exception all give false.
    /// </summary>
    public static bool Installed()
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                if (key == null) return false;
                return Convert.ToInt32(key.GetValue("Installed", 0)) == 1;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Throws when the user declines or any step fails, so callers must treat an exception as an
    /// abort. It returns normally only after Installed() confirms the runtime.
    /// </summary>
    public static void Require()
    {
        if (MessageBox.Show("O FQ_ADAM V2 precisa do Microsoft Visual C++ x64.\n\nDeseja baixar e instalar agora pelo site oficial da Microsoft?", "TordeNia - Dependencia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            throw new InvalidOperationException("Instalacao cancelada: Microsoft Visual C++ x64 necessario.");

        // The GUID in the name keeps repeated runs from sharing a temp file, and the finally block
        // deletes the file on every path.
        string temp = Path.Combine(Path.GetTempPath(), "FQ_vc_redist_x64_" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            // OR-ing adds TLS 1.2 to the process-wide protocol set without removing protocols
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (WebClient web = new WebClient())
                web.DownloadFile("https://aka.ms/vs/17/release/vc_redist.x64.exe", temp);

            // Single quotes are doubled because the path sits inside a single-quoted PowerShell
            // literal. Any status other than Valid gives exit code 1, which stops the code before
            // the file is run.
            ProcessStartInfo verify = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"if((Get-AuthenticodeSignature -LiteralPath '" + temp.Replace("'", "''") + "').Status -ne 'Valid'){exit 1}else{exit 0}\"");
            verify.UseShellExecute = false; verify.CreateNoWindow = true;
            using (Process p = Process.Start(verify)) { p.WaitForExit(); if (p.ExitCode != 0) throw new InvalidDataException("Assinatura digital do instalador Microsoft invalida."); }

            ProcessStartInfo psi = new ProcessStartInfo(temp, "/install /quiet /norestart");
            // UseShellExecute with the runas verb raises the elevation prompt. If that prompt is
            // refused, Process.Start throws and the finally block still removes the file.
            psi.UseShellExecute = true; psi.Verb = "runas";
            using (Process p2 = Process.Start(psi))
            {
                p2.WaitForExit();
                // Exit codes 0, 3010 and 1638 are all accepted. Only 3010 also shows the restart
                // message, and any other code aborts with the code in the text.
                if (p2.ExitCode != 0 && p2.ExitCode != 3010 && p2.ExitCode != 1638)
                    throw new InvalidOperationException("Visual C++ nao instalado. Codigo: " + p2.ExitCode);
                if (p2.ExitCode == 3010)
                    MessageBox.Show("O Visual C++ foi instalado. Reinicie o Windows antes de usar o FQ_ADAM V2.");
            }
            // The registry is read again because an accepted exit code is not taken as proof. If
            // the flag appears only after a reboot, this throws and asks for a restart.
            if (!Installed())
                throw new InvalidOperationException("Visual C++ x64 ainda nao detectado. Reinicie o Windows e tente novamente.");
        }
        finally
        {
            // Deletion errors are swallowed so they cannot replace the exception or result already
            // in flight.
            try { File.Delete(temp); } catch { }
        }
    }
}

public static class FQAutoDeviceIdentity
{
    /// <summary>
    /// The fixed name makes every call for the same Windows user reopen the same persisted key, so
    /// the device ID stays stable across runs.
    /// </summary>
    public const string KeyName = "FQ_ADAM_V2_DEVICE";
    private static readonly CngProvider Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
    private static string AsHex(byte[] raw) { return BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant(); }

    // Private P-256 material remains inside Microsoft Software Key Storage.
    // The exported object contains only the public X/Y blob and a Device ID.
    public static string PreparePublicData()
    {
        CngKey key = null;
        try
        {
            // A new key gets ExportPolicy None and signing-only usage, so its private part cannot
            // be exported.
            if (CngKey.Exists(KeyName, Provider)) key = CngKey.Open(KeyName, Provider);
            else
            {
                CngKeyCreationParameters p = new CngKeyCreationParameters();
                p.Provider = Provider;
                p.ExportPolicy = CngExportPolicies.None;
                p.KeyUsage = CngKeyUsages.Signing;
                p.KeyCreationOptions = CngKeyCreationOptions.None;
                key = CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, p);
            }
            // Rejects an existing key under this name that uses another algorithm.
            if (key == null || key.Algorithm == null || key.Algorithm.Algorithm != "ECDSA_P256") throw new CryptographicException("Identidade Windows incompatível com ECDSA P-256.");
            byte[] blob = key.Export(CngKeyBlobFormat.EccPublicBlob);
            // The blob must be 72 bytes, with a fixed value in the first header field and 32 in
            // the second. That matches an 8-byte header followed by 32-byte X and Y coordinates.
            if (blob.Length != 72 || BitConverter.ToUInt32(blob, 0) != 827540293u || BitConverter.ToUInt32(blob, 4) != 32u) throw new CryptographicException("Chave pública P-256 inválida.");
            // Signing and then verifying a random 32-byte challenge shows that the stored key can
            // sign and that it matches itself before anything is returned. The signature is then
            // discarded.
            using (ECDsaCng ecdsa = new ECDsaCng(key))
            {
                byte[] proof = new byte[32];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(proof);
                byte[] sig = ecdsa.SignData(proof);
                if (!ecdsa.VerifyData(proof, sig)) throw new CryptographicException("Assinatura local do dispositivo falhou.");
            }
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(blob);
            // The device ID is the SHA-256 of the exact public blob: 64 lowercase hex characters
            // after the prefix. It changes only if the key is recreated.
            string pub = AsHex(blob), deviceId = "ELLADEX-" + AsHex(hash);
            return "FQ_V2_PUBLIC_ID_V1\ncng_key_name=" + KeyName + "\ndevice_id=" + deviceId + "\np256_public_blob_hex=" + pub + "\n";
        }
        finally { if (key != null) key.Dispose(); }
    }
}


/// <summary>
/// The timer starts on Shown and stops once frame passes 85, about 2.8 seconds at 33 ms ticks,
/// leaving the last drawing in place.
/// </summary>
public sealed class FQCompletion : Form
{
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private readonly Panel stage = new Panel();
    private readonly Label title = new Label();
    private readonly Label sub = new Label();
    private readonly Button done = new Button();
    private int frame = 0;
    public FQCompletion()
    {
        Text = "TordeNia | Instalação concluída";
        DoubleBuffered = true; Width = 590; Height = 465; StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(12, 15, 20); ForeColor = Color.White; Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        stage.SetBounds(0, 0, 574, 240); stage.BackColor = Color.FromArgb(12, 15, 20); stage.Paint += PaintStage;
        Controls.Add(stage);
        title.SetBounds(32, 252, 514, 40); title.Text = "INSTALAÇÃO CONCLUÍDA"; title.TextAlign = ContentAlignment.MiddleCenter;
        title.Font = new Font("Segoe UI", 18f, FontStyle.Bold); title.ForeColor = Color.FromArgb(226, 195, 107); Controls.Add(title);
        sub.SetBounds(40, 298, 495, 62); sub.TextAlign = ContentAlignment.TopCenter; sub.ForeColor = Color.FromArgb(195, 201, 208);
        sub.Text = "FQ_ADAM V2 instalado com integridade verificada.\nA licença será verificada automaticamente ao abrir o MT5."; Controls.Add(sub);
        done.Text = "FINALIZAR"; done.SetBounds(177, 363, 220, 45); done.BackColor = Color.FromArgb(213, 179, 93); done.ForeColor = Color.FromArgb(18, 18, 18); done.FlatStyle = FlatStyle.Flat; done.FlatAppearance.BorderSize = 0; done.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        done.Click += (s, e) => Close(); Controls.Add(done);
        // By frame 45 the emblem scale, arc and check mark have all reached their caps. Dot
        // rotation and dot alpha (68 at frame 86) simply freeze where they are.
        timer.Interval = 33; timer.Tick += (s, e) => { frame++; stage.Invalidate(); if (frame > 85) timer.Stop(); };
        Shown += (s, e) => timer.Start();
    }
    private void PaintStage(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.FromArgb(12, 15, 20));
        // Progress reaches 1 at frame 32. Eased follows a quarter sine from 0.5 to 1, so the
        // emblem starts at half size. Example: frame 16 gives progress 0.5 and eased about 0.854.
        float progress = Math.Min(1f, frame / 32.0f);
        float eased = 0.5f + 0.5f * (float)Math.Sin(progress * Math.PI / 2.0);
        float cx = 287, cy = 122;
        // Rings are drawn outermost first. Ring 5 has radius 111 and alpha 66, ring 1 has radius
        // 67 and alpha 26, and all are scaled by eased.
        for (int ring = 5; ring >= 1; ring--)
        {
            float size = 56 + ring * 11;
            using (Pen p = new Pen(Color.FromArgb(Math.Min(100, 16 + ring * 10), 213, 179, 93), 1.7f))
            { p.DashStyle = DashStyle.Solid; g.DrawEllipse(p, cx - size * eased, cy - size * eased, size * 2 * eased, size * 2 * eased); }
        }
        // The arc starts at the top and sweeps to a full circle by frame 45. Math.Max keeps a
        // 2-degree stub visible at frame 0.
        float arc = Math.Min(1f, frame / 45.0f);
        using (Pen p = new Pen(Color.FromArgb(243, 214, 168, 81), 4.5f))
        {
            p.StartCap = p.EndCap = LineCap.Round;
            g.DrawArc(p, cx - 55 * eased, cy - 55 * eased, 110 * eased, 110 * eased, -90, Math.Max(2, 360 * arc));
        }
        using (SolidBrush bg = new SolidBrush(Color.FromArgb(31, 48, 40, 22))) g.FillEllipse(bg, cx - 46 * eased, cy - 46 * eased, 92 * eased, 92 * eased);
        if (frame > 16)
        {
            // The check mark runs from frame 17 to frame 38. The first 40% draws stroke a to b and
            // the rest draws b to c, so at check 0.7 the second stroke is half drawn.
            float check = Math.Min(1f, (frame - 16) / 22.0f);
            using (Pen p = new Pen(Color.FromArgb(244, 225, 185, 101), 6f))
            {
                p.StartCap = p.EndCap = LineCap.Round;
                PointF a = new PointF(cx - 21 * eased, cy + 0 * eased), b = new PointF(cx - 5 * eased, cy + 17 * eased), c = new PointF(cx + 26 * eased, cy - 22 * eased);
                if (check <= 0.4f)
                { float t = check / 0.4f; g.DrawLine(p, a, new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t)); }
                else
                { g.DrawLine(p, a, b); float t = (check - 0.4f) / 0.6f; g.DrawLine(p, b, new PointF(b.X + (c.X - b.X) * t, b.Y + (c.Y - b.Y) * t)); }
            }
        }
        for (int i = 0; i < 12; i++)
        {
            // Twelve dots sit 30 degrees apart and drift 0.015 radians per frame. Their radii
            // cycle through 85, 96 and 107 by i % 3.
            double angle = i * Math.PI / 6.0 + frame * 0.015;
            double radius = 85 + (i % 3) * 11;
            int x = (int)(cx + radius * Math.Cos(angle)), y = (int)(cy + radius * Math.Sin(angle));
            // Integer division raises alpha by one every two frames from 25, clamped to the range
            // 25 to 140.
            int alpha = Math.Min(140, Math.Max(25, 25 + frame / 2));
            using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha, 213, 179, 93))) g.FillEllipse(b, x, y, 3, 3);
        }
    }
    /// <summary>
    /// Stops and disposes the timer so no tick repaints a closed form.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { timer.Stop(); timer.Dispose(); base.OnFormClosed(e); }
}
