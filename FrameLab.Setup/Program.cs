/*
 * The start of FrameLab_Setup.exe. Without arguments it installs FrameLab from the FrameLab_files
 * folder beside it; with --uninstall (the UninstallString of the Programs and Features entry) it
 * removes it. Both flows are a short chain of WinForms task dialogs around Payload, Installer and
 * Brand: the files are checked first, FrameLab must not be running, and every failure is shown with
 * its message and a way to the site or the support page.
 */
using System.Diagnostics;

namespace FrameLab.Setup;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)))
            Uninstall();
        else
            Install();
    }

    private static void Install()
    {
        // The file check comes first: a damaged folder is never copied into place.
        if (Payload.Problem() is { } problem)
        {
            if (Ask(problem + "\n\nОткрыть страницу FrameLab?", TaskDialogIcon.Error, "Открыть страницу"))
                Brand.Open(Brand.SiteUrl);
            return;
        }
        var desktop = new TaskDialogVerificationCheckBox("Ярлык на рабочем столе", true);
        var install = new TaskDialogButton("Установить");
        var page = new TaskDialogPage
        {
            Caption = "Установка FrameLab",
            Heading = "Установить FrameLab " + Brand.Version + "?",
            Text = "Папка: " + Brand.InstallDir + "\nРазмер: " + (Payload.TotalBytes / 1048576.0).ToString("0.0") +
                   " МБ\nПрава администратора для установки не нужны.",
            Icon = TaskDialogIcon.Information,
            Verification = desktop,
            Buttons = { install, TaskDialogButton.Cancel },
        };
        if (TaskDialog.ShowDialog(page) != install || !WaitUntilClosed())
            return;
        try
        {
            Installer.Install(desktop.Checked);
        }
        catch (Exception ex)
        {
            Fail("Не удалось установить FrameLab: " + ex.Message);
            return;
        }
        if (!Ask("FrameLab установлен. Запустить его сейчас?", TaskDialogIcon.ShieldSuccessGreenBar, "Запустить"))
            return;
        try
        {
            // FrameLab asks for administrator rights itself; the shell shows the prompt.
            Process.Start(new ProcessStartInfo(Brand.AppExe) { UseShellExecute = true, WorkingDirectory = Brand.InstallDir });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Windows was not allowed to raise it: FrameLab starts from the Start menu later.
        }
    }

    private static void Uninstall()
    {
        var settings = new TaskDialogVerificationCheckBox("Удалить и настройки FrameLab (профили игр, ключ)");
        var remove = new TaskDialogButton("Удалить");
        var page = new TaskDialogPage
        {
            Caption = "Удаление FrameLab",
            Heading = "Удалить FrameLab?",
            Text = "Программа будет удалена из папки " + Brand.InstallDir + ".",
            Icon = TaskDialogIcon.Warning,
            Verification = settings,
            Buttons = { remove, TaskDialogButton.Cancel },
        };
        if (TaskDialog.ShowDialog(page) != remove || !WaitUntilClosed())
            return;
        try
        {
            // The startup task and the limit helper's restore files are FrameLab's own to undo.
            if (Installer.NeedsCleanup()
                && Task.Run(Installer.RunCleanupAsync).GetAwaiter().GetResult() is { } note)
                MessageBox.Show(note, "Удаление FrameLab", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Installer.Uninstall(settings.Checked);
        }
        catch (Exception ex)
        {
            Fail("Не удалось удалить FrameLab: " + ex.Message);
            return;
        }
        MessageBox.Show("FrameLab удалён.", "Удаление FrameLab", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Last of all: the removal waits about two seconds for this process to exit.
        Installer.DeleteSelfLater();
    }

    /// <summary>Asks to close FrameLab until it is closed (true) or the user cancels (false).</summary>
    private static bool WaitUntilClosed()
    {
        while (Installer.RunningProblem() is { } running)
        {
            if (MessageBox.Show(running, "FrameLab", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning)
                != DialogResult.Retry)
                return false;
        }
        return true;
    }

    private static void Fail(string message)
    {
        if (Ask(message + "\n\nОткрыть страницу поддержки?", TaskDialogIcon.Error, "Поддержка"))
            Brand.Open(Brand.SupportUrl);
    }

    /// <summary>A message with one action button beside Close; true when the action was chosen.</summary>
    private static bool Ask(string text, TaskDialogIcon icon, string action)
    {
        var yes = new TaskDialogButton(action);
        return TaskDialog.ShowDialog(new TaskDialogPage
        {
            Caption = "FrameLab",
            Text = text,
            Icon = icon,
            Buttons = { yes, TaskDialogButton.Close },
        }) == yes;
    }
}
