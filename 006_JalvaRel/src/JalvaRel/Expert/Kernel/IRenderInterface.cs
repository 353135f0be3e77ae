/*
 * Renders partial-discharge pulse data or a motor location result at a given width and height into
 * strings.
 */
using JalvaRel.Data.Processing;
using JalvaRel.PdExpert;

namespace Jalvarel.Expert.Kernel
{
    public interface IRenderInterface
    {
        string RebderPrpdBase64(PDDomain pulses, double w, double h, PRPDSettings settings);
        string Rebder3DLocationRecult(MotorLocationResult result, double w, double h);
    }
}
