using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;

namespace SolsaTec
{
    static class Program
    {
        // Argumento da tarefa de "Iniciar com o Windows": abre direto na bandeja.
        public const string TrayArg = "/tray";
        private static FileStream instanceLock;

        [STAThread]
        static void Main(string[] args)
        {
            Paths.Init();
            // Limpeza semanal agendada: sem janela, uma entrada no Histórico e fim.
            if (args.Any(a => a.Equals("/autoclean", StringComparison.OrdinalIgnoreCase)))
            {
                AutoClean.RunHeadless();
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) => Crash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception);

            if (!TakeInstanceLock())
            {
                MessageBox.Show(L.T("O solsaTec já está aberto."), "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!IsAdmin())
            {
                MessageBox.Show(L.T("O solsaTec precisa ser executado como administrador.\nClique com o botão direito no arquivo e escolha \"Executar como administrador\"."),
                    "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Application.Run(new MainForm(args.Any(a => a.Equals(TrayArg, StringComparison.OrdinalIgnoreCase))));
        }

        // Uma instância só: trava um byte de um arquivo na pasta do app (a trava some com o processo).
        private static bool TakeInstanceLock()
        {
            try
            {
                instanceLock = new FileStream(Path.Combine(Paths.Dir, "solsatec.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                instanceLock.Lock(0, 1);
                return true;
            }
            catch (IOException) { return false; }
        }

        private static bool IsAdmin()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        private static void Crash(Exception ex)
        {
            Log.Write("Erro inesperado: " + ex);
            try
            {
                MessageBox.Show(L.T("Ocorreu um erro inesperado:\n\n") + (ex == null ? "?" : ex.Message) + L.T("\n\nOs detalhes foram salvos em:\n") + Paths.LogFile,
                    "solsaTec", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }

        // Abre o programa de novo e fecha este. No Mono o .exe é aberto pelo próprio mono.
        public static void Restart()
        {
            string exe = Application.ExecutablePath;
            var psi = Ease.IsMono
                ? new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "\"" + exe + "\"")
                : new ProcessStartInfo(exe);
            psi.UseShellExecute = false;
            if (instanceLock != null) { instanceLock.Dispose(); instanceLock = null; }
            Process.Start(psi);
            if (MainForm.Instance != null) MainForm.Instance.Quit();
            else Environment.Exit(0);
        }
    }
}
