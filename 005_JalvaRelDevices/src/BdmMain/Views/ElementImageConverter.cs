/*
 * Maps an Element to the resource path of the picture for its connection shape, for use in WPF
 * bindings. Convert reads only the element's Type and returns either a path string or null.
 * ConvertBack throws, so a binding that uses this converter must not push values back.
 */
using JalvaRel.Devices.BdmMain.Models;
using System;
using System.Globalization;
using System.Windows.Data;

namespace JalvaRel.Devices.BdmMain.Views
{
    public class ElementImageConverter : IValueConverter
    {
        /// <summary>
        /// Any value that is not an Element, including null, falls through to the null at the end.
        /// For example, an Element whose Type is LeftTop yields the LeftTop.png path.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Element element)
            {
                switch (element.Type)
                {
                    // None gives no image on purpose, the same result as the fallback below.
                    case Setup.Standard.ElementTypeBdmMainStruct.None:
                        return null;
                    case Setup.Standard.ElementTypeBdmMainStruct.LeftRight:
                        // Every path is an assembly-relative pack path, so the assembly name and
                        // folder must match where the PNGs are embedded, or the image will not
                        // load.
                        return "/JalvaRel.Devices.TDMM3V2;component/BdmMain/Elements/LeftRight.png";
                    case Setup.Standard.ElementTypeBdmMainStruct.TopBottom:
                        return "/JalvaRel.Devices.TDMM3V2;component/BdmMain/Elements/TopBottom.png";
                    case Setup.Standard.ElementTypeBdmMainStruct.LeftTop:
                        return "/JalvaRel.Devices.TDMM3V2;component/BdmMain/Elements/LeftTop.png";
                    case Setup.Standard.ElementTypeBdmMainStruct.TopRight:
                        return "/JalvaRel.Devices.TDMM3V2;component/BdmMain/Elements/TopRight.png";
                    case Setup.Standard.ElementTypeBdmMainStruct.LeftBottom:
                        return "/JalvaRel.Devices.TDMM3V2;component/BdmMain/Elements/LeftBottom.png";
                    case Setup.Standard.ElementTypeBdmMainStruct.RightBottom:
                        return "/JalvaRel.Devices.TDMM3V2;component/BdmMain/Elements/RightBottom.png";
                    case Setup.Standard.ElementTypeBdmMainStruct.LeftTopRight:
                        return "/JalvaRel.Devices.TDMM3V2;component/BdmMain/Elements/LeftTopRight.png";
                    case Setup.Standard.ElementTypeBdmMainStruct.LeftTopBottom:
                        return "/JalvaRel.Devices.TDMM3V2;component/BdmMain/Elements/LeftTopBottom.png";
                    case Setup.Standard.ElementTypeBdmMainStruct.LeftRightBottom:
                        return "/JalvaRel.Devices.TDMM3V2;component/BdmMain/Elements/LeftRightBottom.png";
                    case Setup.Standard.ElementTypeBdmMainStruct.TopRightBottom:
                        return "/JalvaRel.Devices.TDMM3V2;component/BdmMain/Elements/TopRightBottom.png";
                    case Setup.Standard.ElementTypeBdmMainStruct.BreakerTopBottom:
                        return "/JalvaRel.Devices.TDMM3V2;component/BdmMain/Elements/BreakerTopBottom.png";
                    case Setup.Standard.ElementTypeBdmMainStruct.BreakerLeftRight:
                        return "/JalvaRel.Devices.TDMM3V2;component/BdmMain/Elements/BreakerLeftRight.png";
                }
            }
            // Also reached for any Type value that has no case, so a newly added element type
            // shows no image until a case is added above.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws NotImplementedException, so a two-way binding with this converter fails when
            // it writes a value back.
            throw new NotImplementedException();
        }
    }
}
