/*
 * StartupItem holds one Windows startup entry as public fields. Recommendation turns its Level
 * into translated advice.
 */
using System.Windows.Forms;

namespace SolsaTec
{
    // Um item de inicialização do Windows.
    internal class StartupItem
    {
        public string Name = "";
        public string Command = "";
        public string ExePath = "";
        public string Publisher = "";
        public string Source = "";
        public bool Enabled = true;
        /// <summary>
        /// Unlike the text fields above, these three start as null, not as an empty string.
        /// </summary>
        public string ApprovedHive;
        public string ApprovedPath;
        public string ApprovedName;
        public int Level;             // 0 seguro de desativar, 1 checar, 2 mexe no sistema

        public string Recommendation
        {
            get
            {
                // Level 2 and Level 1 each get a keep message. Any other value, including 0 or a
                // negative one, says the item can be disabled.
                if (Level == 2) return L.T("Manter (segurança)");
                if (Level == 1) return L.T("Recomendado manter");
                return L.T("Pode desativar se não usar");
            }
        }
    }
}
