/*
 * Converts the parameters block of a CDM measurement into numbered export values for 45 partial
 * discharge channels: an on/off flag for each channel, plus sensitivity and Q02 when the channel's
 * On field is positive.
 */
using System.Linq;
using JalvaRel.Data;
using JalvaRel.Data.CDMv2;
using Privilix.Portable.DataModel;

namespace Privilix.Portable.Export
{
    public class CDMExportHandler : IExportHandler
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
                // Channel c uses keys starting at 5201 + 50c; e.g. c = 2 gives 5301 for the flag,
                // 5302 for sensitivity and 5303 for Q02.
                for (int c = 0; c < 45; c++)
                {
                    bool enabled = par.PDParameters.PDTableParam[c].On > 0;
                    stPDTableParam cp = par.PDParameters.PDTableParam[c];
                    //Частичный разряд по каналу, вкл./откл.
                    res.Add(5201 + c * 50, enabled ? 1 : 0);
                    if (enabled)
                    {
                        //Чувствительность канала ЧР, пКл/мВ
                        res.Add(5202 + c * 50, cp.ChannelSensitivity);
                        //Последний установленный Q02, мВ
                        res.Add(5203 + c * 50, cp.Q02mV);
                    }
                }
            }
            catch
            {
                // A failure in deserializing or in adding values returns the entries added so far
                // instead of throwing.
                return res;
            }

            return res;
        }
        public string[] SupportedDevices { get; } = {"CDM-6/15/30/45"};

        #endregion
    }
}
