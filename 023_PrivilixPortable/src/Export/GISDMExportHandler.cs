using System.Linq;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using Privilix.Portable.DataModel;

namespace Privilix.Portable.Export
{
    /// <summary>
    /// Handles MDR, GIS-DM and related devices. Main gets the numbered export values, and Direct
    /// gets sensor states under separate keys.
    /// </summary>
    public class GISDMExportHandler:IExportHandler
    {
        #region Implementation of IExportHandler

        public ExportHandlerResult GetValues(DeviceMeasurement measurement)
        {
            ExportHandlerResult res = new ExportHandlerResult();
            DeviceMeasurement.Block block =
                measurement.Blocks.FirstOrDefault(b => b.Type == 0);
            if (block == null) return res;
            try
            {
                stParameters par = block.GetData().Deserialize<stParameters>();
                //Сигнализировать при превыщении, вкл./откл.
                res.Add(145, par.AlarmEnable);
                //Fazazam/01/1, Частичный разряд, запущен/остановлен
                res.Add(5007, par.PDParameters.State - 1);
                //“12-19 окно”, Скорость повышения напряжения (1) – (В/с)*100
                res.Add(5481, par.PDParameters.PSpeed[0] * .01);
                //“12-19 окно”, Скорость повышения напряжения (2) – (В/с)*100
                res.Add(5482, par.PDParameters.PSpeed[1] * .01);

                for (int c = 0; c < 6; c++)
                {
                    // Channels is a bitmask where bit c enables channel c. The value 5 (binary
                    // 101) enables channels 0 and 2.
                    bool enabled = ((par.PDParameters.Channels) & (ulong) (1 << c)) > 0;
                    stChPDParameters cp = par.PDParameters.Param[c];
                    //Частичный разряд по каналу, вкл./откл.
                    res.Add(5031 + c * 30, enabled ? 1 : 0);
                    if (enabled)
                    {
                        //Чувствительность канала ЧР, пКл/мВ
                        res.Add(5032 + c * 30, cp.ChannelSensitivity);
                        //Последний установленный Q02, мВ
                        res.Add(5033 + c * 30, cp.Q02mV);
                        //Q02+, мВ
                        res.Add(5034 + c * 30,cp.Q02Plus);
                        //Q02-, мВ
                        res.Add(5035 + c * 30,cp.Q02Minus);
                        //Напряжение ниже которого не определяется знак PD+ (кВ)
                        res.Add(5036 + c * 30,cp.P[4]);
                        //Напряжение выше которого не справедливо PDL (кВ)
                        res.Add(5037 + c * 30,cp.P[5]);
                        //PDI 12-19, (мВ)*10
                        res.Add(5038 + c * 30,cp.PDI*.1);
                        //PDI+ 12-19, (мВ)*10
                        res.Add(5039 + c * 30,cp.PDIPlus*.1);
                        //PDI- 12-19, (мВ)*10
                        res.Add(5040 + c * 30,cp.PDIMinus*.1);
                        //Напряжение при котором координируется PDI- (кВ)
                        res.Add(5041 + c * 30,cp.P[1]*.1);
                        //Напряжение при котором координируется PDI+(5551) (кВ)
                        res.Add(5042 + c * 30,cp.P[2] * .1);
                        //Напряжение включения Q02+ и Q02- (кВ)*100
                        res.Add(5043 + c * 30,cp.Q02_t*.01);
                        //Напряжение включения PDI+ и PDI- (кВ)*100
                        res.Add(5044 + c * 30,cp.PDI_t*.01);
                        //Суммарный ЧР, пКл
                        res.Add(5047 + c * 30, cp.SumPDAmpl);
                        //Суммарный ЧР+, пКл
                        res.Add(5048 + c * 30, cp.SumPDPlus);
                        //Суммарный ЧР-, пКл
                        res.Add(5049 + c * 30, cp.PDIMinus);
                        //Частичный разряд по каналу, запущен/остановлен
                        res.Add(5050 + c * 30, cp.State - 1);
                        //Источник ЧР совпадают/не совпадают
                        res.Add(5051 + c * 30, cp.PDSource);
                        //Энергия разряда (Коэфициент энергии*K)*V2) пДж (Факт)
                        res.Add(5052 + c * 30, cp.Coeff / 1000.0);
                        //Q02, мВ
                        res.Add(5055 + c * 30, cp.Q02mV);
                        //Q02- для CDM, пКл
                        res.Add(5056 + c * 30, -30);
                        //Q02+ для CDM, пКл
                        res.Add(5057 + c * 30, -25);
                        //Расчетная энергия разряда(Ef), пДж
                        res.Add(5058 + c * 30, cp.Energy);
                        //pBolshaya
                        res.Add(5059 + c * 30, 3000);
                        //pBolshayaCDM
                        res.Add(5060 + c * 30, 10000);
                    }
                }

                //SensState датчик влаги, работает/не работает
                res.AddDirect(3958, par.Humidity[0]);

                // The same humidity reading also goes into Main under the 59xx range.
                res.Add(5958, par.Humidity[0]);

                // Seven temperature sensors. The stored value is offset by +70, so raw 95 exports
                // as 25 °C in both Direct (3951+c) and Main (5951+c).
                for (int c = 0; c < 7; c++)
                {
                    //SensState датчик температуры
                    res.AddDirect(3951 + c, par.Temperature[c] - 70);

                    //Температура в трансформаторе 0 (C)+70
                    res.Add(5951 + c, par.Temperature[c] - 70);
                }
            }
            catch
            {
                // Any failure returns the values added so far.
                return res;
            }
            return res;
        }
        public string[] SupportedDevices { get; } = {"MDR","GIS-DM","CDR","PDAnalyzer","PDAnalyzer3"};

        #endregion
    }
}
