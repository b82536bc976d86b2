/*
 * Runs the thermal test for the user: it asks for confirmation and shows ThermalForm. It then
 * records the outcome in History and shows either a plain report or the thermal bottleneck with
 * its repair steps.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace SolsaTec
{
    static class ThermalUi
    {
        /// <summary>
        /// Returns false when the user declines, closes the form without a result or cancels.
        /// Returns true once a finished run has been handled, including one with no reading.
        /// </summary>
        public static bool Run(IWin32Window owner, int baseMhz)
        {
            if (MessageBox.Show(owner, L.T("Por 20 segundos o processador vai trabalhar a 100% e as ventoinhas vão acelerar. Isso é normal e não faz mal ao PC.\n\nFeche jogos e programas pesados antes. Começar o teste?"), "solsaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;

            ThermalResult r;
            using (var f = new ThermalForm(baseMhz))
            {
                f.ShowCard(owner);
                r = f.Result;
            }
            if (r == null) return false; // fechou sem terminar
            if (r.Cancelled)
            {
                ReportForm.Show(owner, L.T("Teste interrompido"), new[] { "~" + L.T("Você parou o teste. Nada foi salvo e o processador já voltou ao normal.") });
                return false;
            }

            // History is written before the PerfPct check, so a run with no reading is still
            // recorded. The sensor maximum is appended only when it moved by at least 1 °C.
            History.AddInfo(L.T("Diagnóstico"), L.F("Teste de temperatura: {0} MHz sob carga (base {1} MHz)", r.EffectiveMhz, r.BaseMhz)
                + (r.TempMax.HasValue && !r.TempLooksStatic ? L.F(", sensor até {0} °C", r.TempMax.Value.ToString("0", Fmt.Br)) : ""));

            // Only used in the non-throttled report.
            string tempLine = TempLine(r);

            if (r.PerfPct <= 0)
            {
                ReportForm.Show(owner, L.T("Não foi possível medir"), new[] { "!" + L.T("O Windows não informou a velocidade do processador neste PC.") });
                return true;
            }
            // Throttled shows the same entry that Detect later builds from the stored result.
            if (r.Throttled)
            {
                // mostra o mesmo aviso do diagnóstico, com o passo a passo físico
                BottleneckForm.ShowFor(owner, new List<Bottleneck> { ThermalTest.AsBottleneck(r) });
            }
            else
            {
                var lines = new List<string>();
                lines.Add(L.F("Sob carga total o processador ficou em {0} MHz, acima da base de {1} MHz.", r.EffectiveMhz, r.BaseMhz));
                lines.Add(L.T("O resfriamento e a energia estão dando conta."));
                if (tempLine != null) lines.Add(tempLine);
                ReportForm.Show(owner, L.T("Tudo certo com a temperatura"), lines);
            }
            return true;
        }

        static string TempLine(ThermalResult r)
        {
            // Three cases: no sensor, a sensor that stayed flat, or a real maximum, marked "!" at
            // 95 °C or more. These prefixes reach ReportForm like the other report lines.
            if (!r.TempMax.HasValue) return "~" + L.T("Este PC não informa a temperatura do processador ao Windows. A velocidade sob carga é o que mostra se ele esquenta demais.");
            if (r.TempLooksStatic) return "~" + L.T("O sensor de temperatura do Windows não mudou durante o teste: neste PC ele não mede o processador. A velocidade sob carga é o que vale.");
            return (r.TempMax.Value >= 95 ? "!" : "") + L.F("Sensor de temperatura do Windows: máximo de {0} °C durante o teste.", r.TempMax.Value.ToString("0", Fmt.Br));
        }
    }
}
