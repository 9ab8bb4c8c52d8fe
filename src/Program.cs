using Microsoft.Win32;

namespace SyreVia.Desktop;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Any registry failure is swallowed so the app still starts.
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Terminal Server Client"))
            {
                key?.SetValue("RemoteDesktop_SuppressWhenMinimized", 2, RegistryValueKind.DWord);
            }
        }
        catch { }

        // This must run before any form is created.
        ApplicationConfiguration.Initialize();
        // Preview mode needs both the flag and a folder argument.
        if (args.Length >= 2 && args[0] == "--capture-previews")
        {
            var outDir = args[1];
            Directory.CreateDirectory(outDir);
            var mainForm = new SyreVia.Desktop.UI.MainForm();
            mainForm.Shown += async (_, _) =>
            {
                // The capture waits 1.2 s after Shown so the window can finish laying out and
                // painting before it is copied from the screen (Mono's DrawToBitmap leaves out child
                // controls, so the windows are copied as they are shown).
                await Task.Delay(1200);
                using (var bmp = new System.Drawing.Bitmap(mainForm.Width, mainForm.Height))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(mainForm.Location, System.Drawing.Point.Empty, mainForm.Size);
                    bmp.Save(Path.Combine(outDir, "syrevia_main_enhanced.png"), System.Drawing.Imaging.ImageFormat.Png);
                }

                var confirmDlg = new SyreVia.Desktop.UI.IncomingSessionConfirmDialog("SOLVEBEX Support Engineer (TECH-DESK-01)", "511 519 583");
                try
                {
                    confirmDlg.Show();
                    await Task.Delay(400);
                    using (var bmp = new System.Drawing.Bitmap(confirmDlg.Width, confirmDlg.Height))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(confirmDlg.Location, System.Drawing.Point.Empty, confirmDlg.Size);
                        bmp.Save(Path.Combine(outDir, "syrevia_confirm_enhanced.png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                    confirmDlg.Close();
                    // Closing the main form ends Application.Run, so the process exits after both
                    // previews are saved.
                    mainForm.Close();
                }
                finally
                {
                    // The dialog is disposed even if showing, drawing or saving throws.
                    confirmDlg?.Dispose();
                }
            };
            Application.Run(mainForm);
            return;
        }

        Application.Run(new SyreVia.Desktop.UI.MainForm());
    }
}
